// Stand-in for LiveCharts.Wpf, which the package registry does not serve. It keeps what the
// program gives it and draws nothing: no lines, legend or axes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public class SeriesCollection : ObservableCollection<Wpf.LineSeries>
    {
    }

    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    public enum LegendLocation { None, Bottom }
}

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));

        public CartesianChart()
        {
            AxisX.CollectionChanged += Axes_CollectionChanged;
            AxisY.CollectionChanged += Axes_CollectionChanged;
        }

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public LegendLocation LegendLocation { get; set; }
        public TimeSpan AnimationsSpeed { get; set; }
        public ObservableCollection<Axis> AxisX { get; } = new ObservableCollection<Axis>();
        public ObservableCollection<Axis> AxisY { get; } = new ObservableCollection<Axis>();

        // Axes are logical children, so they inherit the window's DataContext for their bindings.
        protected override IEnumerator LogicalChildren => AxisX.Concat(AxisY).GetEnumerator();

        private void Axes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Axis axis in e.OldItems ?? Array.Empty<Axis>()) RemoveLogicalChild(axis);
            foreach (Axis axis in e.NewItems ?? Array.Empty<Axis>()) AddLogicalChild(axis);
        }
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(
            nameof(Labels), typeof(IList<string>), typeof(Axis));

        public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(
            nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));

        /// <summary>
        /// Title is a plain property in this stub, not a dependency property as in LiveCharts, so
        /// it cannot be the target of a binding.
        /// </summary>
        public string Title { get; set; }

        public IList<string> Labels
        {
            get => (IList<string>)GetValue(LabelsProperty);
            set => SetValue(LabelsProperty, value);
        }

        public Func<double, string> LabelFormatter
        {
            get => (Func<double, string>)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }
    }

    /// <summary>
    /// A plain class in this stub, unlike LiveCharts, where LineSeries is a FrameworkElement whose
    /// properties, Values among them, are dependency properties that can take bindings.
    /// </summary>
    public class LineSeries
    {
        public string Title { get; set; }
        public IEnumerable Values { get; set; }
        public Geometry PointGeometry { get; set; }
        public double PointGeometrySize { get; set; }
        public double LineSmoothness { get; set; }
    }

    public static class DefaultGeometries
    {
        public static Geometry Circle { get; } = new EllipseGeometry(new Point(0, 0), 1, 1);
    }
}
