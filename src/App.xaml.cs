using System.Windows;

namespace GasolinePriceWPF
{
    public partial class App : Application
    {
    }
}
