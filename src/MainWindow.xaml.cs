/*
 * Loads a workbook with fuel prices and a transactions sheet, writes a matched average price into
 * each transaction row and saves the result as a new workbook. The parsing runs on a worker
 * thread, which reports progress back to the window. It returns raw records that
 * UpdateInterfaceAsync groups by day and fuel type. Those grouped rows feed the grid, the per-fuel
 * cards, the line chart and several Excel or image exports. The raw records are kept in
 * _allProcessedRecords so the views can be rebuilt, and a filter step replaces
 * FilteredPriceDataCollection and redraws the chart from it. Logging goes both to a file logger
 * and to an on-screen journal.
 */
using Microsoft.Win32;
using ClosedXML.Excel;
using LiveCharts;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GasolinePriceWPF
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Holds one PriceData per calendar day and fuel type, rebuilt by UpdateInterfaceAsync. It
        /// is the source for filtering, the full report and the fuel filter list.
        /// </summary>
        private ObservableCollection<PriceData> _priceDataCollection;
        /// <summary>
        /// Holds the subset of PriceDataCollection that passes the current filters. It is replaced
        /// with a new instance rather than edited, so its property setter must raise
        /// PropertyChanged.
        /// </summary>
        private ObservableCollection<PriceData> _filteredPriceDataCollection;
        /// <summary>
        /// Holds the ungrouped rows from the last successful file run, so RefreshData_Click can
        /// rebuild every view without rereading the workbook.
        /// </summary>
        private List<ProcessedRecord> _allProcessedRecords;
        /// <summary>
        /// Holds the chart lines, one per fuel type; UpdateChart clears and refills the same
        /// instance.
        /// </summary>
        private SeriesCollection _seriesCollection;
        /// <summary>
        /// Holds the x-axis labels, one "dd.MM" string per distinct date in the charted rows.
        /// </summary>
        private string[] _labels;
        /// <summary>
        /// Formats y-axis values for the chart with two decimals in the current culture.
        /// </summary>
        private Func<double, string> _yFormatter;
        /// <summary>
        /// Backs IsLoading, which also toggles the loading overlay.
        /// </summary>
        private bool _isLoading;

        // Настройки приложения
        private AppSettings _settings;
        /// <summary>
        /// Keeps the average price dictionary from the last successful run; its presence at startup
        /// enables the cache button.
        /// </summary>
        private PriceCache _priceCache;
        /// <summary>
        /// Writes timestamped entries to a log file, separate from the on-screen journal that
        /// AddToLog fills.
        /// </summary>
        private FileLogger _logger;
        /// <summary>
        /// Created anew for each file run and disposed in that run's finally block; its token is
        /// checked once per data row.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Raises PropertyChanged on assignment so bindings follow a replaced collection; edits to
        /// the existing instance reach the UI through ObservableCollection's own events.
        /// </summary>
        public ObservableCollection<PriceData> PriceDataCollection
        {
            get => _priceDataCollection;
            set
            {
                _priceDataCollection = value;
                OnPropertyChanged(nameof(PriceDataCollection));
            }
        }

        /// <summary>
        /// Replaced wholesale by ApplyDataFilter, ResetFilter_Click and UpdateInterfaceAsync, so
        /// this setter is what tells the grid binding to switch to the new list.
        /// </summary>
        public ObservableCollection<PriceData> FilteredPriceDataCollection
        {
            get => _filteredPriceDataCollection;
            set
            {
                _filteredPriceDataCollection = value;
                OnPropertyChanged(nameof(FilteredPriceDataCollection));
            }
        }

        /// <summary>
        /// The same instance is normally kept and mutated; the setter matters only for the first
        /// assignment in InitializeApplication.
        /// </summary>
        public SeriesCollection SeriesCollection
        {
            get => _seriesCollection;
            set
            {
                _seriesCollection = value;
                OnPropertyChanged(nameof(SeriesCollection));
            }
        }

        /// <summary>
        /// UpdateChart assigns a new array on each redraw, and the notification lets the chart axis
        /// pick up the new labels.
        /// </summary>
        public string[] Labels
        {
            get => _labels;
            set
            {
                _labels = value;
                OnPropertyChanged(nameof(Labels));
            }
        }

        /// <summary>
        /// Reassigned by UpdateChart on every redraw with the same "N2" formatter set at startup.
        /// </summary>
        public Func<double, string> YFormatter
        {
            get => _yFormatter;
            set
            {
                _yFormatter = value;
                OnPropertyChanged(nameof(YFormatter));
            }
        }

        /// <summary>
        /// Can be set from a worker thread, because the overlay visibility change is marshalled to
        /// the UI thread through Dispatcher.Invoke.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                Dispatcher.Invoke(() => loadingOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// InitializeComponent must run first, since InitializeApplication touches named controls
        /// such as btnLoadCache and txtLog.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeApplication();
        }

        /// <summary>
        /// Creates the empty collections before DataContext is set, so bindings never see null
        /// collections, then loads settings, cache and logger and writes the startup entries.
        /// </summary>
        private void InitializeApplication()
        {
            PriceDataCollection = new ObservableCollection<PriceData>();
            FilteredPriceDataCollection = new ObservableCollection<PriceData>();
            SeriesCollection = new SeriesCollection();
            _allProcessedRecords = new List<ProcessedRecord>();

            // Инициализация настроек
            _settings = AppSettings.Load();
            _priceCache = new PriceCache();
            _logger = new FileLogger();

            // Binding to the window itself lets XAML bind directly to PriceDataCollection,
            // SeriesCollection, Labels and the other public properties.
            DataContext = this;

            // Инициализация форматтера
            YFormatter = value => value.ToString("N2");

            // The same startup message goes to the log file here and to the on-screen journal on
            // the next line.
            _logger.Log("Приложение запущено", FileLogger.LogLevel.Info);
            AddToLog("Система анализа цен на топливо v2.0 запущена");

            // Проверка кеша при запуске
            if (_priceCache.HasCache())
            {
                // The cache button is enabled only when a cache already exists; otherwise it keeps
                // whatever state the XAML gives it.
                btnLoadCache.IsEnabled = true;
                AddToLog($"Обнаружен кеш цен от {_priceCache.GetCacheDate()}");
            }
        }

        #region Обработка файлов

        /// <summary>
        /// Runs the whole file workflow: pick input and output paths, process on a worker thread,
        /// then update the UI on success or clear it when nothing matched. Cancelling either dialog
        /// returns before any state changes.
        /// </summary>
        private async void ProcessFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Excel файлы (*.xlsx)|*.xlsx",
                Title = "Выберите исходный файл"
            };
            if (openFileDialog.ShowDialog() != true) return;

            string inputFilePath = openFileDialog.FileName;

            // Proposes the input name with a suffix, such as "Data.xlsx" giving
            // "Data_обработанный.xlsx", in the configured export folder.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel файлы (*.xlsx)|*.xlsx",
                Title = "Сохранить обработанный файл как...",
                FileName = Path.GetFileNameWithoutExtension(inputFilePath) + "_обработанный.xlsx",
                InitialDirectory = _settings.DefaultExportPath
            };
            if (saveFileDialog.ShowDialog() != true) return;

            // The input and output paths may be the same file; the workbook is opened from the
            // input path and saved to the output path only after every row has been processed.
            string outputFilePath = saveFileDialog.FileName;

            // Создание токена отмены
            _cancellationTokenSource = new CancellationTokenSource();

            // Прогресс-бар
            var progress = new Progress<ProcessingProgress>(UpdateProgress);
  
            // The progress object is created here on the UI thread, so its callbacks are posted
            // back to that thread while the worker runs.
            try
            {
                // The overlay appears and the controls are locked before the worker starts, and
                // both are restored in the finally block on every outcome.
                IsLoading = true;
                SetControlsEnabled(false);

                _logger.Log($"Начало обработки файла: {inputFilePath}", FileLogger.LogLevel.Info);
                AddToLog($"Обработка файла: {Path.GetFileName(inputFilePath)}");

                // Обработка файла в отдельном потоке
                var result = await ProcessExcelFileAsync(inputFilePath, outputFilePath, progress, _cancellationTokenSource.Token);
  
                // Success requires at least one row with a matched positive price, not just a
                // workbook that opened and saved.
                if (result.Records.Any())
                {
                    // The raw list is stored only on success, so a failed or empty run leaves the
                    // earlier records intact for RefreshData_Click unless ClearAllData runs in the
                    // else branch.
                    _allProcessedRecords = result.Records;
  
                    // Обновление интерфейса
                    await UpdateInterfaceAsync(result.Records);
  
                    // Сохранение в кеш
                    _priceCache.SaveCache(result.AveragePrices);
  
                    txtStatus.Text = $"Обработано записей: {result.Records.Count}";
                    _logger.Log($"Файл успешно обработан. Записей: {result.Records.Count}", FileLogger.LogLevel.Info);
                    AddToLog($"✓ Обработка завершена. Найдено {result.Records.Count} записей с ценами");
  
                    // The fuel-type count shown here is the number of dictionary keys, so one fuel
                    // written in two spellings can count twice, for example "Аи-92" and its
                    // upper-case form "АИ-92".
                    MessageBox.Show($"Файл успешно обработан!\n\n" +
                                  $"Обработано записей: {result.Records.Count}\n" +
                                  $"Типов топлива: {result.AveragePrices.Count}\n\n" +
                                  $"Файл сохранен:\n{outputFilePath}",
                                  "Обработка завершена",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
  
                    // Открытие файла, если включено в настройках
                    if (_settings.AutoOpenResult)
                    {
                        // Even with AutoOpenResult set, the file opens only after the user
                        // confirms; UseShellExecute hands the path to the program the system
                        // associates with .xlsx.
                        if (MessageBox.Show("Открыть обработанный файл?", "Открыть файл",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputFilePath) { UseShellExecute = true });
                        }
                    }
                }
                else
                {
                    // With no matches, all views and the stored records are cleared, so earlier
                    // results no longer show beside an output file that has no prices.
                    ClearAllData();
                    txtStatus.Text = "Файл обработан, но данных для сопоставления не найдено.";
                    _logger.Log("Данные для сопоставления не найдены", FileLogger.LogLevel.Warning);
                    AddToLog("⚠ Данные для сопоставления не найдены");
  
                    MessageBox.Show("Файл обработан, но не удалось найти соответствия цен.\nПроверьте структуру данных в файле.",
                                  "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, either before Task.Run starts the work or
                // at a per-row check inside ProcessExcelFile.
                txtStatus.Text = "Операция отменена";
                _logger.Log("Операция отменена пользователем", FileLogger.LogLevel.Info);
                AddToLog("⚠ Операция отменена");
            }
            catch (Exception ex)
            {
                // Validation failures, missing sheets or columns, duplicate header texts and file
                // errors all arrive here as plain exceptions, and their messages are shown to the
                // user.
                txtStatus.Text = "Ошибка при обработке";
                _logger.Log($"Ошибка: {ex.Message}", FileLogger.LogLevel.Error);
                AddToLog($"❌ Ошибка: {ex.Message}");
                MessageBox.Show($"Произошла ошибка:\n{ex.Message}\n\nПроверьте структуру файла и повторите попытку.",
                              "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
                SetControlsEnabled(true);
                // The source is disposed but the field keeps its reference; each new run assigns a
                // fresh instance before the token is used again.
                _cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Moves ProcessExcelFile onto the thread pool so the UI stays responsive. Passing the
        /// token to Task.Run means a token that is already cancelled prevents the work from
        /// starting at all.
        /// </summary>
        private async Task<ProcessingResult> ProcessExcelFileAsync(string inputPath, string outputPath,
            IProgress<ProcessingProgress> progress, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ProcessExcelFile(inputPath, outputPath, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Runs on a worker thread and touches no controls; it talks to the UI only through the
        /// progress reporter. Progress goes 0, 10, 20, 30, then rises toward 90 while rows are
        /// processed, then 90 and 100.
        /// </summary>
        private ProcessingResult ProcessExcelFile(string inputPath, string outputPath,
            IProgress<ProcessingProgress> progress, CancellationToken cancellationToken)
        {
            var result = new ProcessingResult();
            var records = new List<ProcessedRecord>();

            progress?.Report(new ProcessingProgress { Message = "Открытие файла...", Percentage = 0 });

            // The using block keeps the workbook open through the row loop and the SaveAs call;
            // the input file itself is never overwritten unless the user chose the same path.
            using (var workbook = new XLWorkbook(inputPath))
            {
                progress?.Report(new ProcessingProgress { Message = "Проверка структуры файла...", Percentage = 10 });

                // ВАЛИДАЦИЯ данных
                var validator = new DataValidator();
                var validationErrors = validator.ValidateExcelFile(workbook);
                // Structural errors stop processing before any sheet is read, and all error lines
                // are joined into one message.
                if (validationErrors.Any())
                {
                    throw new Exception($"Ошибки в структуре файла:\n{string.Join("\n", validationErrors)}");
                }

                // Получение листов
                var priceSheet = workbook.Worksheets.FirstOrDefault(ws => ws.Name.Equals(Constants.PriceSheetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("Не найден лист 'Лист1'.");

                progress?.Report(new ProcessingProgress { Message = "Построение словаря цен...", Percentage = 20 });

                // Построение словаря цен
                var averagePrices = BuildAveragePriceDictionary(priceSheet);
                result.AveragePrices = averagePrices;

                // Обработка основного листа
                var mainSheet = workbook.Worksheets.FirstOrDefault(ws => ws.Name.Equals(Constants.MainSheetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("Не найден лист 'Main Working sheet'.");

                // The first used row, not necessarily row 1, is taken as the header row of the
                // main sheet.
                var headerRow = mainSheet.FirstRowUsed()
                    ?? throw new Exception("Лист 'Main Working sheet' пуст.");

                // Maps trimmed header text to column number; two header cells with the same text
                // make ToDictionary throw, and the exception reaches the caller's catch.
                var mainHeaders = headerRow.Cells().ToDictionary(c => c.Value.ToString().Trim(), c => c.Address.ColumnNumber);

                // All three required columns must be present; the price column is optional and is
                // created when missing.
                if (!mainHeaders.ContainsKey(Constants.DateColumnName) || !mainHeaders.ContainsKey(Constants.FuelColumnName) || !mainHeaders.ContainsKey(Constants.QuantityColumnName))
                {
                    throw new Exception("Не найдены все необходимые колонки: 'Дата, время', 'Товар', 'Количество'.");
                }

                // Создание колонки "Цена"
                int colDateTime = mainHeaders[Constants.DateColumnName];
                int colProduct = mainHeaders[Constants.FuelColumnName];
                int colQuantity = mainHeaders[Constants.QuantityColumnName];
                // An existing price column is reused and overwritten; otherwise it goes one column
                // past the rightmost header, so headers in columns 1 to 5 place the price in
                // column 6.
                int colPrice = mainHeaders.ContainsKey(Constants.PriceColumnName) ? mainHeaders[Constants.PriceColumnName] : mainHeaders.Values.Max() + 1;

                if (!mainHeaders.ContainsKey(Constants.PriceColumnName))
                {
                    // The new header is written only when the column was created, leaving an
                    // existing header's text and style as they are.
                    headerRow.Cell(colPrice).Value = Constants.PriceColumnName;
                    headerRow.Cell(colPrice).Style.Font.SetBold();
                }

                progress?.Report(new ProcessingProgress { Message = "Обработка данных...", Percentage = 30 });

                // Расчет прогресса
                int totalRows = mainSheet.RowsUsed().Count() - 1;
                int currentRow = 0;

                // Обработка строк
                foreach (var row in mainSheet.RowsUsed().Skip(1))
                {
                    // Cancellation is checked once per row, so a cancel request stops the loop at
                    // the next row without saving the output file.
                    cancellationToken.ThrowIfCancellationRequested();

                    currentRow++;

                    // Progress is reported only on every hundredth row, which limits how many
                    // callbacks are posted to the UI thread.
                    if (currentRow % 100 == 0) // Обновление прогресса каждые 100 строк
                    {
                        // Maps row progress onto the 30 to 90 range: with 1000 data rows, row 200
                        // gives 30 + 0.2 * 60 = 42.
                        int percentage = 30 + (int)((currentRow / (double)totalRows) * 60);
                        progress?.Report(new ProcessingProgress
                        {
                            Message = $"Обработано строк: {currentRow} из {totalRows}",
                            Percentage = percentage
                        });
                    }

                    var cellDateTime = row.Cell(colDateTime);
                    // The product text is trimmed, so trailing spaces do not stop an exact
                    // dictionary match.
                    var cellProduct = row.Cell(colProduct).Value.ToString().Trim();
                    var cellQuantity = row.Cell(colQuantity).Value.ToString();

                    // A row is used only if it has a date, a non-blank product, a parsable date
                    // and a parsable quantity; any other row is left unchanged and gets no price.
                    if (!cellDateTime.IsEmpty() && !string.IsNullOrWhiteSpace(cellProduct) &&
                        TryParseDateTime(cellDateTime, out DateTime dt) &&
                        TryParseDecimal(cellQuantity, out decimal quantity))
                    {
                        // Пробуем найти цену сначала как есть, потом нормализуем
                        decimal price = 0;
                        // The exact lookup uses the dictionary's default, case-sensitive comparer;
                        // if it misses, the product is upper-cased and looked up again, which can
                        // hit keys added by BuildAveragePriceDictionary for other spellings.
                        if (!averagePrices.TryGetValue(cellProduct, out price))
                        {
                            var normalizedFuel = NormalizeFuelType(cellProduct);
                            averagePrices.TryGetValue(normalizedFuel, out price);
                        }
  
                        // A missing match leaves price at 0, and zero or negative averages are
                        // treated the same, so such rows get no price cell and no record.
                        if (price > 0)
                        {
                            row.Cell(colPrice).Value = price;
                            row.Cell(colPrice).Style.NumberFormat.Format = "0.00";

                            // The record keeps the product text as written in the row, not its
                            // normalized form, so different spellings stay separate fuel types in
                            // every later view.
                            records.Add(new ProcessedRecord
                            {
                                Date = dt,
                                FuelType = cellProduct,
                                Price = price,
                                Quantity = quantity
                            });
                        }
                    }
                }

                // Сохранение
                progress?.Report(new ProcessingProgress { Message = "Сохранение файла...", Percentage = 90 });
                // The output is saved only after the loop finishes, so a cancelled or failed run
                // leaves no output file.
                workbook.SaveAs(outputPath);
            }

            progress?.Report(new ProcessingProgress { Message = "Готово!", Percentage = 100 });
            result.Records = records;
            return result;
        }

        /// <summary>
        /// Builds a map from fuel name to the plain average of all prices listed for it on the
        /// price sheet. It finds a header row by keyword, picks the fuel and price columns from it,
        /// or falls back to columns B and D starting at row 2.
        /// </summary>
        private Dictionary<string, decimal> BuildAveragePriceDictionary(IXLWorksheet priceSheet)
        {
            var priceLists = new Dictionary<string, List<decimal>>();

            // Более гибкий поиск заголовков
            IXLRow headerRow = null;
            int headerRowNumber = 0;
  
            foreach (var row in priceSheet.RowsUsed())
            {
                // Lower-casing each cell lets the keyword search below ignore case; it uses the
                // current culture's ToLower.
                var cellValues = row.Cells().Select(c => c.Value.ToString().Trim().ToLower()).ToList();
    
                // Ищем строку, содержащую и колонку с топливом, и колонку с ценой
                if (cellValues.Any(c => c.Contains("топлив") || c.Contains("товар")))
                {
                    if (cellValues.Any(c => c.Contains("цена") || c.Contains("стоимост")))
                    {
                        headerRow = row;
                        headerRowNumber = row.RowNumber();
                        break;
                    }
                }
            }

            // These defaults are used only when no header row qualifies, or when a found header
            // has no cell matching the column keywords below.
            int colPriceFuelType = 2; // По умолчанию B
            int colPriceValue = 4;    // По умолчанию D
  
            if (headerRow != null)
            {
                // Like the main sheet, duplicate header texts here make ToDictionary throw, and
                // this call is outside the per-row try block.
                var priceHeaders = headerRow.Cells().ToDictionary(c => c.Value.ToString().Trim(), c => c.Address.ColumnNumber);

                // Поиск колонок с разными возможными названиями
                foreach (var header in priceHeaders)
                {
                    // The first matching entry wins; "АИ" is also accepted here even though the
                    // row search above does not look for it.
                    if (header.Key.Contains("топлив", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Contains("Товар", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Contains("АИ", StringComparison.OrdinalIgnoreCase))
                    {
                        colPriceFuelType = header.Value;
                        break;
                    }
                }
  
                foreach (var header in priceHeaders)
                {
                    // The full word "стоимость" is required here, while the row search accepted
                    // its shorter stem.
                    if (header.Key.Contains("цена", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Contains("стоимость", StringComparison.OrdinalIgnoreCase))
                    {
                        colPriceValue = header.Value;
                        break;
                    }
                }
            }

            // Сбор цен с учетом различных форматов
            int startRow = headerRowNumber > 0 ? headerRowNumber + 1 : 2;
  
            foreach (var row in priceSheet.RowsUsed().Where(r => r.RowNumber() >= startRow))
            {
                try
                {
                    string fuelType = row.Cell(colPriceFuelType).Value.ToString().Trim();
                    string priceValue = row.Cell(colPriceValue).Value.ToString();
      
                    // Rows without a fuel name or a parsable price are skipped.
                    if (string.IsNullOrWhiteSpace(fuelType) || !TryParseDecimal(priceValue, out decimal price))
                    {
                        continue;
                    }
      
                    // Сохраняем цену по оригинальному названию
                    if (!priceLists.ContainsKey(fuelType))
                        priceLists[fuelType] = new List<decimal>();
        
                    // Every price for a name is kept so the average covers repeated listings of
                    // the same fuel.
                    priceLists[fuelType].Add(price);
        
                    // Также сохраняем по нормализованному названию для лучшего сопоставления
                    string normalizedFuel = NormalizeFuelType(fuelType);
                    if (!string.IsNullOrEmpty(normalizedFuel) && normalizedFuel != fuelType)
                    {
                        if (!priceLists.ContainsKey(normalizedFuel))
                            priceLists[normalizedFuel] = new List<decimal>();
              
                        priceLists[normalizedFuel].Add(price);
                    }
                }
                catch (Exception)
                {
                    // Any failure reading one row skips only that row; the rest of the sheet is
                    // still read.
                    continue;
                }
            }

            // Вычисляем средние цены
            var averagePrices = new Dictionary<string, decimal>();
            foreach (var kvp in priceLists)
            {
                if (kvp.Value.Any())
                {
                    // Each average is unweighted, so prices listed 200, 200 and 230 average 210
                    // whatever the volumes sold.
                    averagePrices[kvp.Key] = kvp.Value.Average();
                }
            }
  
            return averagePrices;
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher, so it can be awaited from a handler and
        /// still touch controls. It groups raw records by day and fuel, refills the main collection
        /// and then rebuilds the filter list, cards, chart and summary from the same grouped list.
        /// </summary>
        private async Task UpdateInterfaceAsync(List<ProcessedRecord> records)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // Агрегация данных
                var aggregatedData = records
                    .GroupBy(r => new { r.Date.Date, r.FuelType })
                    .Select(g => new PriceData
                    {
                        Date = g.Key.Date,
                        FuelType = g.Key.FuelType,
                        Price = g.Average(x => x.Price),
                        RecordCount = g.Count(),
                        TotalVolume = g.Sum(x => x.Quantity)
                    })
                    .OrderBy(d => d.Date)
                    .ThenBy(d => d.FuelType)
                    .ToList();

                // Обновление коллекций
                PriceDataCollection.Clear();
                foreach (var item in aggregatedData)
                {
                    PriceDataCollection.Add(item);
                }

                // The filtered view starts as a copy of all rows; filters chosen earlier are not
                // reapplied here.
                FilteredPriceDataCollection = new ObservableCollection<PriceData>(PriceDataCollection);

                // Обновление фильтров
                UpdateFuelTypeFilter();

                // Обновление статистики
                UpdateStatistics(aggregatedData);

                // Обновление графика
                UpdateChart(aggregatedData);

                // Обновление обшей статистики
                UpdateOverallStatistics(aggregatedData);

                // Обновление информации
                txtRecordCount.Text = $"Записей: {PriceDataCollection.Count}";
                txtLastOperation.Text = $"Последнее обновление: {DateTime.Now:HH:mm:ss}";

                // Активация кнопок
                btnExportChart.IsEnabled = true;
                btnExportReport.IsEnabled = true;
            });
        }

        /// <summary>
        /// Builds one card per fuel type from the daily rows, ordered by fuel name. Minimum,
        /// maximum, average and variance are taken over daily average prices, while volume and
        /// counts are summed from the daily totals.
        /// </summary>
        private void UpdateStatistics(IEnumerable<PriceData> data)
        {
            statsPanel.Children.Clear();

            var groupedData = data.GroupBy(x => x.FuelType)
                .Select(g => new
                {
                    FuelType = g.Key,
                    MinPrice = g.Min(x => x.Price),
                    MaxPrice = g.Max(x => x.Price),
                    AvgPrice = g.Average(x => x.Price),
                    TotalVolume = g.Sum(x => x.TotalVolume),
                    RecordCount = g.Sum(x => x.RecordCount),
                    PriceVariance = CalculateVariance(g.Select(x => x.Price))
                })
                .OrderBy(x => x.FuelType);

            foreach (var stat in groupedData)
            {
                var card = CreateEnhancedStatCard(stat.FuelType, stat.MinPrice, stat.MaxPrice,
                    stat.AvgPrice, stat.TotalVolume, stat.RecordCount, stat.PriceVariance);
                statsPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Draws one line per fuel over all distinct dates in the given rows. A fuel with no row on
        /// a date gets 0 for that point, so its line drops to zero instead of leaving a gap. With
        /// dates 01.03 and 02.03 and fuel A only on 01.03 at 210, A's values are 210 and 0.
        /// </summary>
        private void UpdateChart(IEnumerable<PriceData> data)
        {
            // Подготовка данных
            var chartData = data.OrderBy(d => d.Date).ToList();
            var dates = chartData.Select(d => d.Date).Distinct().OrderBy(d => d).ToList();
            var fuelTypes = chartData.Select(d => d.FuelType).Distinct().OrderBy(f => f).ToList();

            // Установка меток
            Labels = dates.Select(d => d.ToString("dd.MM")).ToArray();

            // Установка форматтера
            YFormatter = value => value.ToString("N2");

            // Очистка и установка линий
            SeriesCollection.Clear();

            foreach (var fuel in fuelTypes)
            {
                var values = new ChartValues<decimal>();

                foreach (var date in dates)
                {
                    // A linear search per date and fuel; the grouped data has at most one row per
                    // pair, so FirstOrDefault finds that row or returns null.
                    var record = chartData.FirstOrDefault(d => d.Date == date && d.FuelType == fuel);
                    values.Add(record?.Price ?? 0);
                }

                var lineSeries = new LineSeries
                {
                    Title = fuel,
                    Values = values,
                    PointGeometry = chkShowPoints.IsChecked == true ? DefaultGeometries.Circle : null,
                    PointGeometrySize = 8,
                    LineSmoothness = 0.7
                };
                SeriesCollection.Add(lineSeries);
            }

            // Показ сообщения об отсутствии данных
            txtNoChartData.Visibility = SeriesCollection.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            // Настройка легенды
            chartControl.LegendLocation = chkShowLegend.IsChecked == true ? LegendLocation.Bottom : LegendLocation.None;

            // Настройка анимации
            chartControl.AnimationsSpeed = chkAnimated.IsChecked == true ?
                TimeSpan.FromMilliseconds(500) : TimeSpan.Zero;
        }

        /// <summary>
        /// Fills the four-column summary strip from the grouped rows. An empty input clears the
        /// strip and returns before Min and Max, which would throw on an empty sequence.
        /// </summary>
        private void UpdateOverallStatistics(IEnumerable<PriceData> data)
        {
            overallStatsPanel.Children.Clear();

            if (!data.Any()) return;

            var totalRecords = data.Sum(d => d.RecordCount);
            var totalVolume = data.Sum(d => d.TotalVolume);
            // The period runs from the earliest to the latest grouped day.
            var dateRange = $"{data.Min(d => d.Date):dd.MM.yyyy} - {data.Max(d => d.Date):dd.MM.yyyy}";
            // The average is taken over daily rows without weighting by volume, so a fuel with
            // many days counts more than one with few.
            var avgPrice = data.Average(d => d.Price);

            // Создаем горизонтальный контейнер для общей статистики
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int column = 0;

            // Период
            grid.Children.Add(CreateOverallStatItem("📅 Период", dateRange, column++));

            // Количество записей
            grid.Children.Add(CreateOverallStatItem("📊 Всего записей", totalRecords.ToString("N0"), column++));

            // Общий объем
            grid.Children.Add(CreateOverallStatItem("⛽ Общий объем", $"{totalVolume:N0} л", column++));

            // Средняя цена
            grid.Children.Add(CreateOverallStatItem("💰 Средняя цена", $"{avgPrice:N2} тг/л", column++));

            overallStatsPanel.Children.Add(grid);
        }
        
                /// <summary>
                /// Rebuilds the fuel dropdown with a leading "all types" item at index 0, which
                /// ApplyDataFilter treats as no fuel filter. Selecting index 0 resets any earlier
                /// fuel choice.
                /// </summary>
                private void UpdateFuelTypeFilter()
        {
            cbFuelFilter.Items.Clear();
            cbFuelFilter.Items.Add("Все типы");

            var fuelTypes = PriceDataCollection.Select(p => p.FuelType).Distinct().OrderBy(f => f);
            foreach (var fuel in fuelTypes)
            {
                cbFuelFilter.Items.Add(fuel);
            }

            cbFuelFilter.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds one card with a header row, four figures and a line for spread and volatility.
        /// The volatility shown is the square root of the variance, its standard deviation; with
        /// daily prices 200 and 210 the variance is 25 and the value shown is 5.00.
        /// </summary>
        private Border CreateEnhancedStatCard(string fuelType, decimal minPrice, decimal maxPrice,
            decimal avgPrice, decimal totalVolume, int recordCount, double priceVariance)
        {
            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 15),
                Padding = new Thickness(20),
                BorderBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 10,
                    Direction = 270,
                    ShadowDepth = 2,
                    Opacity = 0.1
                }
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Заголовок
            var headerPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 15) };
            var fuelLabel = new TextBlock
            {
                Text = fuelType,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51))
            };
            headerPanel.Children.Add(fuelLabel);

            var recordsInfo = new TextBlock
            {
                Text = $"{recordCount} записей",
                FontSize = 12,
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The record count is docked right and added after the label, so the fuel name takes
            // the remaining space on the left.
            DockPanel.SetDock(recordsInfo, Dock.Right);
            headerPanel.Children.Add(recordsInfo);

            Grid.SetRow(headerPanel, 0);
            mainGrid.Children.Add(headerPanel);

            // Основные показатели
            var statsGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int statColumn = 0;
            statsGrid.Children.Add(CreateStatItem("Мин. цена", $"{minPrice:N2} тг/л", Colors.Green, statColumn++));
            statsGrid.Children.Add(CreateStatItem("Средняя цена", $"{avgPrice:N2} тг/л", Colors.Blue, statColumn++));
            statsGrid.Children.Add(CreateStatItem("Макс. цена", $"{maxPrice:N2} тг/л", Colors.Orange, statColumn++));
            statsGrid.Children.Add(CreateStatItem("Объем", $"{totalVolume:N0} л", Colors.Purple, statColumn++));

            Grid.SetRow(statsGrid, 1);
            mainGrid.Children.Add(statsGrid);

            // Дополнительные показатели
            var additionalStats = new StackPanel { Orientation = Orientation.Horizontal };

            additionalStats.Children.Add(new TextBlock
            {
                Text = $"Разброс цен: {maxPrice - minPrice:N2} тг/л",
                FontSize = 11,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 20, 0)
            });

            additionalStats.Children.Add(new TextBlock
            {
                Text = $"Волатильность: {Math.Sqrt(priceVariance):N2}",
                FontSize = 11,
                Foreground = Brushes.Gray
            });

            Grid.SetRow(additionalStats, 2);
            mainGrid.Children.Add(additionalStats);



            card.Child = mainGrid;
            return card;
        }

        /// <summary>
        /// Returns a label-over-value panel already assigned to the given grid column; the caller
        /// adds it to a grid with enough columns.
        /// </summary>
        private StackPanel CreateStatItem(string label, string value, Color accentColor, int column)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(panel, column);

            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = Brushes.Gray,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 5)
            });

            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = new SolidColorBrush(accentColor)
            });

            return panel;
        }

        /// <summary>
        /// Same layout as CreateStatItem with neutral colors and larger spacing, used for the
        /// overall summary strip.
        /// </summary>
        private StackPanel CreateOverallStatItem(string label, string value, int column)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };
            Grid.SetColumn(panel, column);

            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            });

            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontWeight = FontWeights.Medium,
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(50, 50, 50))
            });

            return panel;
        }

        #endregion

        #region Обработчики событий UI

        /// <summary>
        /// Shows the current settings and, on Yes, replaces them with a new default AppSettings and
        /// saves it. Nothing here changes the open window beyond the stored settings.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var settingsInfo = $"Текущие настройки:\n" +
                             $"• Показывать отладочную информацию: {_settings.ShowDebugInfo}\n" +
                             $"• Автоматически открывать результат: {_settings.AutoOpenResult}\n" +
                             $"• Путь экспорта по умолчанию: {_settings.DefaultExportPath}\n" +
                             $"• Темная тема: {_settings.UseDarkTheme}\n\n" +
                             $"Хотите сбросить настройки к значениям по умолчанию?";
            
            if (MessageBox.Show(settingsInfo, "Настройки приложения",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                _settings = new AppSettings();
                _settings.Save();
                AddToLog("Настройки сброшены к значениям по умолчанию");
            }
        }

        /// <summary>
        /// Replaces the application-wide brush resources; elements that reference these keys as
        /// dynamic resources repaint with the new colors.
        /// </summary>
        private void DarkMode_Checked(object sender, RoutedEventArgs e)
        {
            // Реализация темной темы
            Application.Current.Resources["BackgroundBrush"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            Application.Current.Resources["ForegroundBrush"] = Brushes.White;
            
            AddToLog("Темная тема включена");
        }

        private void DarkMode_Unchecked(object sender, RoutedEventArgs e)
        {
            // Реализация светлой темы
            Application.Current.Resources["BackgroundBrush"] = Brushes.White;
            Application.Current.Resources["ForegroundBrush"] = Brushes.Black;
            
            AddToLog("Светлая тема включена");
        }

        /// <summary>
        /// Exports the chart as PNG or JPEG after a save dialog, then offers to open the file. Any
        /// error is shown and written to the log file.
        /// </summary>
        private async void ExportChart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PNG изображения (*.png)|*.png|JPEG изображения (*.jpg)|*.jpg",
                    FileName = $"График_цен_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                    InitialDirectory = _settings.DefaultExportPath
                };

                if (saveDialog.ShowDialog() == true)
                {
                    await ExportChartToImage(saveDialog.FileName);
                    AddToLog($"График экспортирован: {Path.GetFileName(saveDialog.FileName)}");
  
                    if (MessageBox.Show("График сохранен. Открыть файл?", "Экспорт завершен",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при экспорте графика:\n{ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                _logger.Log($"Ошибка экспорта графика: {ex.Message}", FileLogger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Routes by file extension: a .pdf path goes to ExportToPdfAsync, any other path to the
        /// Excel report. The suggested name has no extension, so the chosen filter supplies one.
        /// </summary>
        private async void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel файлы (*.xlsx)|*.xlsx|PDF файлы (*.pdf)|*.pdf",
                    FileName = $"Отчет_по_ценам_{DateTime.Now:yyyyMMdd_HHmmss}",
                    InitialDirectory = _settings.DefaultExportPath
                };

                if (saveDialog.ShowDialog() == true)
                {
                    IsLoading = true;
                    SetControlsEnabled(false);
                    txtLoadingMessage.Text = "Создание отчета...";
  
                    // ExportToPdfAsync always throws, so choosing PDF ends in the catch below with
                    // its message shown to the user.
                    if (Path.GetExtension(saveDialog.FileName).ToLower() == ".pdf")
                    {
                        await ExportToPdfAsync(saveDialog.FileName);
                    }
                    else
                    {
                        await ExportFullReportToExcelAsync(saveDialog.FileName);
                    }
  
                    AddToLog($"Отчет создан: {Path.GetFileName(saveDialog.FileName)}");
  
                    if (MessageBox.Show("Отчет создан. Открыть файл?", "Экспорт завершен",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при создании отчета:\n{ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                _logger.Log($"Ошибка создания отчета: {ex.Message}", FileLogger.LogLevel.Error);
            }
            finally
            {
                // The overlay and controls are restored in every case, including when the dialog
                // was cancelled and loading never started.
                IsLoading = false;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Reads the cached price map and reports how many fuel types it holds. On confirmation it
        /// only logs and shows a message; the loaded dictionary stays local to this method.
        /// </summary>
        private async void LoadCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cachedPrices = _priceCache.LoadCache();
                // An empty cache produces no dialog at all.
                if (cachedPrices.Any())
                {
                    var result = MessageBox.Show(
                        $"Найден кеш с {cachedPrices.Count} типами топлива.\n" +
                        $"Дата кеша: {_priceCache.GetCacheDate()}\n\n" +
                        "Загрузить цены из кеша?",
                        "Загрузка кеша",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
  
                    if (result == MessageBoxResult.Yes)
                    {
                        AddToLog($"Загружен кеш цен: {cachedPrices.Count} записей");
                        MessageBox.Show("Цены из кеша загружены", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке кеша:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies every filter control to the full grouped data and redraws the chart.
        /// </summary>
        private void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            ApplyDataFilter();
            AddToLog("Фильтр применен");
        }

        /// <summary>
        /// Clears all filter controls, then rebuilds the view and chart directly rather than
        /// calling ApplyDataFilter.
        /// </summary>
        private void ResetFilter_Click(object sender, RoutedEventArgs e)
        {
            dpStartDate.SelectedDate = null;
            dpEndDate.SelectedDate = null;
            cbFuelFilter.SelectedIndex = 0;
            txtSearch.Clear();
            // Setting SelectedIndex and clearing the search box may also trigger other handlers;
            // this line resets the view to all rows regardless.
            FilteredPriceDataCollection = new ObservableCollection<PriceData>(PriceDataCollection);
            UpdateChart(FilteredPriceDataCollection);
            AddToLog("Фильтр сброшен");
        }

        private void ChartSettings_Changed(object sender, RoutedEventArgs e)
        {
            // The null check lets the handler do nothing if it fires before the chart control
            // exists or before InitializeApplication has created SeriesCollection.
            if (chartControl != null && SeriesCollection != null)
            {
                UpdateChart(FilteredPriceDataCollection);
            }
        }

        /// <summary>
        /// Filtering runs on every text change, so the grid and chart follow each keystroke.
        /// </summary>
        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyDataFilter();
        }

        private void CopySelected_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selected grid rows in selection order; the cast assumes every grid item
            // is a PriceData.
            var selectedItems = dataGrid.SelectedItems.Cast<PriceData>();
            CopyDataToClipboard(selectedItems);
        }

        private void CopyData_Click(object sender, RoutedEventArgs e)
        {
            // Copies the rows the grid currently holds, which after filtering is the filtered view
            // rather than all data.
            var data = dataGrid.Items.Cast<PriceData>();
            CopyDataToClipboard(data);
        }

        /// <summary>
        /// Exports the filtered table to Excel after a save dialog; ExportToExcel_Click does the
        /// same with a different suggested file name.
        /// </summary>
        private async void ExportTableToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel файлы (*.xlsx)|*.xlsx",
                    FileName = $"Таблица_данных_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    InitialDirectory = _settings.DefaultExportPath
                };

                if (saveDialog.ShowDialog() == true)
                {
                    await ExportTableDataToExcelAsync(saveDialog.FileName);
                    AddToLog($"Таблица экспортирована: {Path.GetFileName(saveDialog.FileName)}");
  
                    if (MessageBox.Show("Данные экспортированы. Открыть файл?", "Экспорт завершен",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при экспорте:\n{ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel файлы (*.xlsx)|*.xlsx",
                    FileName = $"Данные_таблицы_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    InitialDirectory = _settings.DefaultExportPath
                };

                if (saveDialog.ShowDialog() == true)
                {
                    await ExportTableDataToExcelAsync(saveDialog.FileName);
                    AddToLog($"Таблица экспортирована: {Path.GetFileName(saveDialog.FileName)}");
  
                    if (MessageBox.Show("Данные экспортированы. Открыть файл?", "Экспорт завершен",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при экспорте:\n{ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds every view from the stored raw records without rereading any file; with no
        /// stored records it does nothing.
        /// </summary>
        private async void RefreshData_Click(object sender, RoutedEventArgs e)
        {
            if (_allProcessedRecords.Any())
            {
                await UpdateInterfaceAsync(_allProcessedRecords);
                AddToLog("Данные обновлены");
            }
        }

        /// <summary>
        /// The journal is cleared first, so afterwards it holds just the entry saying it was
        /// cleared.
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            txtLog.Clear();
            AddToLog("Журнал очищен");
        }

        /// <summary>
        /// Saves the on-screen journal text, not the file logger's output.
        /// </summary>
        private async void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Текстовые файлы (*.txt)|*.txt",
                    FileName = $"Журнал_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    await File.WriteAllTextAsync(saveDialog.FileName, txtLog.Text);
                    AddToLog($"Журнал сохранен: {Path.GetFileName(saveDialog.FileName)}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении журнала:\n{ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Builds a lazy query over all grouped rows and materializes it once into a new filtered
        /// collection, then redraws the chart from that collection. Each filter is added only when
        /// its control has a value, so with no filters every row passes.
        /// </summary>
        private void ApplyDataFilter()
        {
            var filtered = PriceDataCollection.AsEnumerable();

            // Фильтр по дате
            if (dpStartDate.SelectedDate.HasValue)
            {
                // Both date bounds are inclusive; grouped dates carry no time of day, so an end
                // date of 05.03 keeps rows for 05.03.
                filtered = filtered.Where(d => d.Date >= dpStartDate.SelectedDate.Value);
            }

            if (dpEndDate.SelectedDate.HasValue)
            {
                filtered = filtered.Where(d => d.Date <= dpEndDate.SelectedDate.Value);
            }

            // Фильтр по типу топлива
            if (cbFuelFilter.SelectedIndex > 0)
            {
                // Index 0 is the "all types" item, so only a later index narrows by fuel, matched
                // exactly against the stored fuel name.
                var selectedFuel = cbFuelFilter.SelectedItem.ToString();
                filtered = filtered.Where(d => d.FuelType == selectedFuel);
            }

            // Фильтр по поиску
            if (!string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                // Search is a case-insensitive substring match on the fuel name or on the date
                // formatted as dd.MM.yyyy, so "03.2024" matches every day in that month.
                var searchText = txtSearch.Text.ToLower();
                filtered = filtered.Where(d =>
                    d.FuelType.ToLower().Contains(searchText) ||
                    d.Date.ToString("dd.MM.yyyy").Contains(searchText));
            }

            FilteredPriceDataCollection = new ObservableCollection<PriceData>(filtered);

            // Обновление графика
            UpdateChart(FilteredPriceDataCollection);
        }

        /// <summary>
        /// Writes a header and one tab-separated line per row, a layout that pastes into separate
        /// spreadsheet columns. Any clipboard error is shown in a message box.
        /// </summary>
        private void CopyDataToClipboard(IEnumerable<PriceData> data)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Дата\tТип топлива\tЦена\tКоличество записей\tОбъем");

                foreach (var item in data)
                {
                    sb.AppendLine($"{item.Date:dd.MM.yyyy}\t{item.FuelType}\t{item.Price:N2}\t{item.RecordCount}\t{item.TotalVolume:N2}");
                }

                Clipboard.SetText(sb.ToString());
                AddToLog("Данные скопированы в буфер обмена");
                txtStatus.Text = "Данные скопированы в буфер обмена";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при копировании:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renders the chart control on the UI thread at its current on-screen size and 96 DPI.
        /// Only a ".jpg" extension picks the JPEG encoder at quality 95; any other extension,
        /// ".jpeg" included, is written as PNG.
        /// </summary>
        private async Task ExportChartToImage(string filePath)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Media.Imaging.BitmapEncoder encoder;
                if (Path.GetExtension(filePath).ToLower() == ".jpg")
                {
                    encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 95 };
                }
                else
                {
                    encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                }
  
                var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)chartControl.ActualWidth,
                    (int)chartControl.ActualHeight,
                    96, 96, System.Windows.Media.PixelFormats.Pbgra32);
  
                renderTarget.Render(chartControl);
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
  
                using (var fileStream = File.Create(filePath))
                {
                    encoder.Save(fileStream);
                }
            });
        }

        /// <summary>
        /// Writes the rows of FilteredPriceDataCollection to a single sheet with a styled header
        /// row on a worker thread, so the file reflects the current filters.
        /// </summary>
        private async Task ExportTableDataToExcelAsync(string filePath)
        {
            await Task.Run(() =>
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Данные");

                    // Заголовки
                    worksheet.Cell(1, 1).Value = "Дата";
                    worksheet.Cell(1, 2).Value = "Тип топлива";
                    worksheet.Cell(1, 3).Value = "Цена (тг/л)";
                    worksheet.Cell(1, 4).Value = "Количество записей";
                    worksheet.Cell(1, 5).Value = "Общий объем (л)";

                    var headerRange = worksheet.Range(1, 1, 1, 5);
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // Данные
                    int row = 2;
                    // Data starts at row 2 under the header, with one sheet row per filtered row.
                    foreach (var item in FilteredPriceDataCollection)
                    {
                        worksheet.Cell(row, 1).Value = item.Date;
                        worksheet.Cell(row, 2).Value = item.FuelType;
                        worksheet.Cell(row, 3).Value = item.Price;
                        worksheet.Cell(row, 4).Value = item.RecordCount;
                        worksheet.Cell(row, 5).Value = item.TotalVolume;

                        row++;
                    }

                    // Форматирование
                    worksheet.Column(1).Style.DateFormat.Format = "dd.MM.yyyy";
                    worksheet.Column(3).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Column(5).Style.NumberFormat.Format = "#,##0.00";

                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(filePath);
                }
            });
        }

        /// <summary>
        /// Builds a three-sheet report from the full grouped data, ignoring the current filters, on
        /// a worker thread.
        /// </summary>
        private async Task ExportFullReportToExcelAsync(string filePath)
        {
            await Task.Run(() =>
            {
                using (var workbook = new XLWorkbook())
                {
                    // Лист с данными
                    var dataSheet = workbook.Worksheets.Add("Данные");
                    ExportDataToWorksheet(dataSheet, PriceDataCollection);
  
                    // Лист со статистикой
                    var statsSheet = workbook.Worksheets.Add("Статистика");
                    ExportStatisticsToWorksheet(statsSheet);
  
                    // Лист со сводным отчетом
                    var summarySheet = workbook.Worksheets.Add("Итоги");
                    ExportSummaryToWorksheet(summarySheet);
  
                    workbook.SaveAs(filePath);
                }
            });
        }

        /// <summary>
        /// Writes one row per entry plus a totals row below the data. Column 6 is price times
        /// volume, so a day at 210 per litre with 100 litres gives 21,000.
        /// </summary>
        private void ExportDataToWorksheet(IXLWorksheet worksheet, IEnumerable<PriceData> data)
        {
            // Заголовки
            worksheet.Cell(1, 1).Value = "Дата";
            worksheet.Cell(1, 2).Value = "Тип топлива";
            worksheet.Cell(1, 3).Value = "Цена (тг/л)";
            worksheet.Cell(1, 4).Value = "Количество записей";
            worksheet.Cell(1, 5).Value = "Общий объем (л)";
            worksheet.Cell(1, 6).Value = "Общая стоимость (тг)";

            var headerRange = worksheet.Range(1, 1, 1, 6);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Данные
            int row = 2;
            foreach (var item in data)
            {
                worksheet.Cell(row, 1).Value = item.Date;
                worksheet.Cell(row, 2).Value = item.FuelType;
                worksheet.Cell(row, 3).Value = item.Price;
                worksheet.Cell(row, 4).Value = item.RecordCount;
                worksheet.Cell(row, 5).Value = item.TotalVolume;
                worksheet.Cell(row, 6).Value = item.Price * item.TotalVolume;

                row++;
            }

            // Форматирование
            worksheet.Column(1).Style.DateFormat.Format = "dd.MM.yyyy";
            worksheet.Columns(3, 6).Style.NumberFormat.Format = "#,##0.00";

            // Итоги
            worksheet.Cell(row, 2).Value = "ИТОГО:";
            worksheet.Cell(row, 2).Style.Font.Bold = true;

            // Totals are Excel formulas, so they update if the data cells are edited in the saved
            // file.
            worksheet.Cell(row, 4).FormulaA1 = $"SUM(D2:D{row - 1})";
            worksheet.Cell(row, 5).FormulaA1 = $"SUM(E2:E{row - 1})";
            worksheet.Cell(row, 6).FormulaA1 = $"SUM(F2:F{row - 1})";

            worksheet.Range(row, 2, row, 6).Style.Font.Bold = true;

            worksheet.Columns().AdjustToContents();
        }

        /// <summary>
        /// Summarizes each fuel over its daily rows, with the table header on row 3 and data from
        /// row 4. The spread column is maximum minus minimum daily price.
        /// </summary>
        private void ExportStatisticsToWorksheet(IXLWorksheet worksheet)
        {
            // Заголовок
            worksheet.Cell(1, 1).Value = "Статистика по типам топлива";
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 1).Style.Font.FontSize = 14;

            // Заголовки таблицы
            worksheet.Cell(3, 1).Value = "Тип топлива";
            worksheet.Cell(3, 2).Value = "Мин. цена";
            worksheet.Cell(3, 3).Value = "Средняя цена";
            worksheet.Cell(3, 4).Value = "Макс. цена";
            worksheet.Cell(3, 5).Value = "Разброс цен";
            worksheet.Cell(3, 6).Value = "Количество записей";
            worksheet.Cell(3, 7).Value = "Общий объем";

            var headerRange = worksheet.Range(3, 1, 3, 7);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGreen;

            // Данные статистики
            var stats = PriceDataCollection.GroupBy(x => x.FuelType)
                .Select(g => new
                {
                    FuelType = g.Key,
                    MinPrice = g.Min(x => x.Price),
                    AvgPrice = g.Average(x => x.Price),
                    MaxPrice = g.Max(x => x.Price),
                    RecordCount = g.Sum(x => x.RecordCount),
                    TotalVolume = g.Sum(x => x.TotalVolume)
                });

            int row = 4;
            foreach (var stat in stats)
            {
                worksheet.Cell(row, 1).Value = stat.FuelType;
                worksheet.Cell(row, 2).Value = stat.MinPrice;
                worksheet.Cell(row, 3).Value = stat.AvgPrice;
                worksheet.Cell(row, 4).Value = stat.MaxPrice;
                worksheet.Cell(row, 5).Value = stat.MaxPrice - stat.MinPrice;
                worksheet.Cell(row, 6).Value = stat.RecordCount;
                worksheet.Cell(row, 7).Value = stat.TotalVolume;

                row++;
            }

            // Форматирование
            worksheet.Columns(2, 5).Style.NumberFormat.Format = "#,##0.00";
            worksheet.Column(7).Style.NumberFormat.Format = "#,##0.00";

            worksheet.Columns().AdjustToContents();
        }

        /// <summary>
        /// Writes a label and value pair per line, with blank rows after the period and after the
        /// fuel-type count. Min, Max and Average throw on an empty collection, and that exception
        /// reaches ExportReport_Click's catch.
        /// </summary>
        private void ExportSummaryToWorksheet(IXLWorksheet worksheet)
        {
            // Заголовок
            worksheet.Cell(1, 1).Value = "ИТОГОВЫЙ ОТЧЕТ ПО ЦЕНАМ НА ТОПЛИВО";
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 1).Style.Font.FontSize = 16;
            worksheet.Range(1, 1, 1, 4).Merge();

            // Общая информация
            int row = 3;
            worksheet.Cell(row, 1).Value = "Период анализа:";
            worksheet.Cell(row, 2).Value = $"{PriceDataCollection.Min(d => d.Date):dd.MM.yyyy} - {PriceDataCollection.Max(d => d.Date):dd.MM.yyyy}";
            row += 2;

            worksheet.Cell(row, 1).Value = "Общее количество записей:";
            worksheet.Cell(row, 2).Value = PriceDataCollection.Sum(d => d.RecordCount);
            row++;

            worksheet.Cell(row, 1).Value = "Общий объем топлива:";
            // Volume and average price are written as formatted text, not numbers, so Excel cannot
            // compute with these two cells.
            worksheet.Cell(row, 2).Value = $"{PriceDataCollection.Sum(d => d.TotalVolume):N0} л";
            row++;

            worksheet.Cell(row, 1).Value = "Средняя цена по всем видам:";
            worksheet.Cell(row, 2).Value = $"{PriceDataCollection.Average(d => d.Price):N2} тг/л";
            row++;

            worksheet.Cell(row, 1).Value = "Количество типов топлива:";
            worksheet.Cell(row, 2).Value = PriceDataCollection.Select(d => d.FuelType).Distinct().Count();
            row += 2;

            // Дата создания отчета
            worksheet.Cell(row, 1).Value = "Отчет создан:";
            worksheet.Cell(row, 2).Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

            // Форматирование
            worksheet.Column(1).Width = 30;
            worksheet.Column(2).Width = 25;
            worksheet.Column(1).Style.Font.Bold = true;
        }

        /// <summary>
        /// Always throws after a short delay; callers rely on their catch block to show the
        /// message.
        /// </summary>
        private async Task ExportToPdfAsync(string filePath)
        {
            // Экспорт в PDF пока не поддерживается, пользователю показывается сообщение
            await Task.Delay(100);
            throw new NotSupportedException("Экспорт в PDF будет реализован в следующей версии");
        }

        /// <summary>
        /// Runs on the UI thread, where Progress delivers reports; Dispatcher.Invoke there runs the
        /// update directly. The bar shows only strictly between 0 and 100, so it hides at start and
        /// when done.
        /// </summary>
        private void UpdateProgress(ProcessingProgress progress)
        {
            Dispatcher.Invoke(() =>
            {
                progressBar.Value = progress.Percentage;
                progressBar.Visibility = progress.Percentage > 0 && progress.Percentage < 100 ?
                    Visibility.Visible : Visibility.Collapsed;
                txtLoadingMessage.Text = progress.Message;
                txtLoadingDetails.Text = progress.Details ?? "";
            });
        }

        /// <summary>
        /// Export buttons are enabled only if data exists for them, so re-enabling after an empty
        /// run leaves them off.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            btnProcessFile.IsEnabled = enabled;
            btnExportChart.IsEnabled = enabled && SeriesCollection?.Count > 0;
            btnExportReport.IsEnabled = enabled && PriceDataCollection?.Count > 0;
            expanderFilters.IsEnabled = enabled;
        }

        /// <summary>
        /// Clears the raw records, both collections, the chart and both statistics panels, and
        /// shows the "no data" label.
        /// </summary>
        private void ClearAllData()
        {
            _allProcessedRecords.Clear();
            PriceDataCollection.Clear();
            FilteredPriceDataCollection.Clear();
            SeriesCollection.Clear();
            statsPanel.Children.Clear();
            overallStatsPanel.Children.Clear();
            txtNoChartData.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Can be called from any thread, since the append and scroll are marshalled through
        /// Dispatcher.Invoke. Entries are stamped with the local time as HH:mm:ss.
        /// </summary>
        private void AddToLog(string message)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{time}] {message}";
  
            Dispatcher.Invoke(() =>
            {
                txtLog.AppendText(logEntry + Environment.NewLine);
                if (chkAutoScroll.IsChecked == true)
                {
                    txtLog.ScrollToEnd();
                }
            });
        }

        /// <summary>
        /// Cells typed as dates are read directly; any other cell is parsed from its text using the
        /// current culture, so "05.03.2024" reads as 5 March under a day-first culture.
        /// </summary>
        private bool TryParseDateTime(IXLCell cell, out DateTime result)
        {
            if (cell.DataType == XLDataType.DateTime)
            {
                result = cell.GetDateTime();
                return true;
            }
            return DateTime.TryParse(cell.Value.ToString(), out result);
        }

        private bool TryParseDecimal(string value, out decimal result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = 0;
                return false;
            }
            // Commas become dots before an invariant-culture parse, so "215,50" reads as 215.50; a
            // value with both, such as "1,234.50", becomes "1.234.50" and fails to parse.
            return decimal.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Returns the trimmed, upper-cased invariant form, or an empty string for null or blank
        /// input; lookups use it as a second key for fuels written in different cases.
        /// </summary>
        private string NormalizeFuelType(string fuel)
        {
            if (string.IsNullOrWhiteSpace(fuel))
                return string.Empty;
            
            // Простая нормализация: приводим к верхнему регистру
            return fuel.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns the population variance, dividing by the count rather than count minus one, and
        /// 0 for an empty input. For 200 and 210 the mean is 205, the squared deviations are 25 and
        /// 25, and the result is 25.
        /// </summary>
        private double CalculateVariance(IEnumerable<decimal> values)
        {
            var valueList = values.ToList();
            if (!valueList.Any()) return 0;

            var avg = (double)valueList.Average();
            return valueList.Average(v => Math.Pow((double)v - avg, 2));
        }
        
        #endregion

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The properties pass explicit names through nameof, so CallerMemberName here only fills
        /// the name when a caller omits it.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
