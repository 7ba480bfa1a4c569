/*
 * Holds the shared data shapes, workbook checks and local persistence helpers for gasoline price
 * processing. ProcessedRecord and ProcessingResult carry parsed rows and per-key averages.
 * PriceData exposes bindable values that notify on every set. DataValidator checks a ClosedXML
 * workbook against the sheet names in Constants. AppSettings, PriceCache and FileLogger all write
 * under a GasolinePriceWPF folder in the user's application-data directory, and they swallow I/O
 * and JSON errors so callers get defaults or silent no-ops instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;

namespace GasolinePriceWPF
{
    #region Data Models

    /// <summary>
    /// Plain holder with no change notification, so editing one after it is shown in a view will
    /// not refresh that view.
    /// </summary>
    public class ProcessedRecord
    {
        public DateTime Date { get; set; }
        public string FuelType { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Every setter raises PropertyChanged, even when the new value equals the old one.
    /// </summary>
    public class PriceData : INotifyPropertyChanged
    {
        private DateTime _date;
        private string _fuelType;
        private decimal _price;
        private int _recordCount;
        private decimal _totalVolume;

        public DateTime Date
        {
            get => _date;
            set { _date = value; OnPropertyChanged(); }
        }

        public string FuelType
        {
            get => _fuelType;
            set { _fuelType = value; OnPropertyChanged(); }
        }

        public decimal Price
        {
            get => _price;
            set { _price = value; OnPropertyChanged(); }
        }

        public int RecordCount
        {
            get => _recordCount;
            set { _recordCount = value; OnPropertyChanged(); }
        }

        public decimal TotalVolume
        {
            get => _totalVolume;
            set { _totalVolume = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Price setter raises
        /// "Price" without passing a string.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ProcessingResult
    {
        /// <summary>
        /// Both collections start empty, so callers can add to them without a null check unless a
        /// setter replaces them.
        /// </summary>
        public List<ProcessedRecord> Records { get; set; } = new List<ProcessedRecord>();
        public Dictionary<string, decimal> AveragePrices { get; set; } = new Dictionary<string, decimal>();
    }

    public class ProcessingProgress
    {
        public string Message { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// Nothing here limits the value, so any clamping to 0–100 must happen where it is set.
        /// </summary>
        public int Percentage { get; set; }
    }

    #endregion

    #region DataValidator

    public class DataValidator
    {
        /// <summary>
        /// Returns all problems found at once, and an empty list means the workbook passed. Each
        /// required sheet adds at most one message: either it is missing or it has too few rows.
        /// Sheet names are matched ignoring case.
        /// </summary>
        public List<string> ValidateExcelFile(IXLWorkbook workbook)
        {
            var errors = new List<string>();

            // Проверяем наличие обязательных листов
            if (!workbook.Worksheets.Any(ws => ws.Name.Equals(Constants.PriceSheetName, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("Отсутствует лист 'Лист1' с ценами");
            }

            if (!workbook.Worksheets.Any(ws => ws.Name.Equals(Constants.MainSheetName, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add("Отсутствует лист 'Main Working sheet' с данными");
            }

            // Проверяем структуру листа цен
            var priceSheet = workbook.Worksheets.FirstOrDefault(ws => ws.Name.Equals(Constants.PriceSheetName, StringComparison.OrdinalIgnoreCase));
            if (priceSheet != null)
            {
                var rows = priceSheet.RowsUsed().Count();
                // Two used rows are required, so a sheet whose only used row is a single heading
                // counts as having no data.
                if (rows < 2)
                {
                    errors.Add("Лист 'Лист1' не содержит данных");
                }
            }

            // Проверяем структуру основного листа
            var mainSheet = workbook.Worksheets.FirstOrDefault(ws => ws.Name.Equals(Constants.MainSheetName, StringComparison.OrdinalIgnoreCase));
            if (mainSheet != null)
            {
                var rows = mainSheet.RowsUsed().Count();
                if (rows < 2)
                {
                    errors.Add("Лист 'Main Working sheet' не содержит данных");
                }
            }

            return errors;
        }
    }

    #endregion

    #region Settings and Utilities

    public class AppSettings
    {
        /// <summary>
        /// Static path shared by Save and Load, resolving to GasolinePriceWPF\settings.json under
        /// the roaming application-data folder.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GasolinePriceWPF", "settings.json");

        public bool ShowDebugInfo { get; set; } = true;
        public bool AutoOpenResult { get; set; } = true;
        public string DefaultExportPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        public bool UseDarkTheme { get; set; } = false;
        public bool AnimateCharts { get; set; } = true;
        public bool ShowChartPoints { get; set; } = false;

        public void Save()
        {
            try
            {
                // The folder is created first because File.WriteAllText does not create missing
                // directories; any failure is swallowed, so the caller cannot tell that the save
                // failed.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsFile, json);
            }
            catch { }
        }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile);
                    // A file containing the JSON literal null deserializes to null, so the
                    // fallback applies. Properties absent from the JSON keep their initializer
                    // defaults because the instance is built with the default constructor.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch { }
            // Reached when the file is missing, unreadable or holds invalid JSON.
            return new AppSettings();
        }
    }

    public class PriceCache
    {
        private readonly string cacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GasolinePriceWPF", "price_cache.json");

        public Dictionary<string, decimal> LoadCache()
        {
            try
            {
                if (File.Exists(cacheFile))
                {
                    var json = File.ReadAllText(cacheFile);
                    return JsonSerializer.Deserialize<Dictionary<string, decimal>>(json) ?? new Dictionary<string, decimal>();
                }
            }
            catch { }
            return new Dictionary<string, decimal>();
        }

        public void SaveCache(Dictionary<string, decimal> prices)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                var json = JsonSerializer.Serialize(prices);
                File.WriteAllText(cacheFile, json);
                // The timestamp goes to a sibling price_cache.date file in round-trip "O" format.
                // It is written after the cache itself, so if this write fails, a cache file can
                // exist without a date.
                File.WriteAllText(Path.ChangeExtension(cacheFile, ".date"), DateTime.Now.ToString("O"));
            }
            catch { }
        }

        /// <summary>
        /// Checks only that the file exists, not whether it parses or how old it is.
        /// </summary>
        public bool HasCache()
        {
            return File.Exists(cacheFile);
        }

        public string GetCacheDate()
        {
            try
            {
                var dateFile = Path.ChangeExtension(cacheFile, ".date");
                if (File.Exists(dateFile))
                {
                    var dateStr = File.ReadAllText(dateFile);
                    // The "O" text written by SaveCache parses back here. The result is then
                    // reformatted as day.month.year hours:minutes for display. A missing or
                    // unparsable file yields the fallback string below.
                    if (DateTime.TryParse(dateStr, out var date))
                    {
                        return date.ToString("dd.MM.yyyy HH:mm");
                    }
                }
            }
            catch { }
            return "Неизвестно";
        }
    }

    public class FileLogger
    {
        private readonly string logPath;

        /// <summary>
        /// The logs folder is created up front. The file name takes its date from construction
        /// time, so a logger kept alive past midnight keeps appending to the earlier day's file.
        /// </summary>
        public FileLogger()
        {
            var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GasolinePriceWPF");
            var logDir = Path.Combine(appFolder, "Logs");
            Directory.CreateDirectory(logDir);
            logPath = Path.Combine(logDir, $"log_{DateTime.Now:yyyyMMdd}.txt");
        }

        public void Log(string message, LogLevel level = LogLevel.Info)
        {
            try
            {
                // The level prints by enum name, so a warning appears as "[Warning]" after the
                // timestamp.
                var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                File.AppendAllText(logPath, entry + Environment.NewLine);
            }
            catch { }
        }

        public enum LogLevel { Info, Warning, Error }
    }

    /// <summary>
    /// These sheet and column names must match the workbook's text exactly, apart from sheet names,
    /// which DataValidator compares ignoring case.
    /// </summary>
    public static class Constants
    {
        public const string PriceSheetName = "Лист1";
        public const string MainSheetName = "Main Working sheet";
        public const string DateColumnName = "Дата, время";
        public const string FuelColumnName = "Товар";
        public const string QuantityColumnName = "Количество";
        public const string PriceColumnName = "Цена";
    }

    #endregion
}
