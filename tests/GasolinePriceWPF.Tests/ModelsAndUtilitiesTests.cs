/*
 * Tests the validator, price cache, settings and logger against real files in a temporary config
 * folder made fresh for each run. TestFolder's static constructor points XDG_CONFIG_HOME at a new
 * folder under the temp path and creates the app folder inside it. The module initializer reads
 * AppFolder, so that setup runs before any test class. The validator tests build workbooks in
 * memory. The other tests write, corrupt or delete files in that folder and read them back through
 * the classes under test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Xunit;

namespace GasolinePriceWPF.Tests
{
    internal static class TestFolder
    {
        // The classes write under ApplicationData, which on Linux follows XDG_CONFIG_HOME: point it
        // at a temporary folder before any of them is first used.
        public static readonly string AppFolder;

        static TestFolder()
        {
            // A new GUID for each run keeps runs apart, so files left by an earlier run never
            // reach these tests.
            var root = Path.Combine(Path.GetTempPath(), "GasolinePriceWPF.Tests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            // The tests expect the classes under test to write under this subfolder of
            // ApplicationData, and build their file paths from it.
            AppFolder = Path.Combine(root, "GasolinePriceWPF");
            // GetFolderPath answers an empty path for a folder that does not exist.
            Directory.CreateDirectory(AppFolder);
        }

        /// <summary>
        /// Reading the field forces the static constructor when the module loads, before any test
        /// class whose static fields use AppFolder.
        /// </summary>
        [ModuleInitializer]
        internal static void Init() => _ = AppFolder;
    }

    public class DataValidatorTests
    {
        /// <summary>
        /// Fills column A of rows 1 to rows with text. With rows = 1 only the first row is filled,
        /// which the validator treats as a header with no data (see SheetWithOnlyHeader_HasNoData).
        /// </summary>
        private static IXLWorksheet AddSheet(XLWorkbook workbook, string name, int rows)
        {
            var sheet = workbook.Worksheets.Add(name);
            for (int row = 1; row <= rows; row++)
                sheet.Cell(row, 1).Value = "строка " + row;
            return sheet;
        }

        [Fact]
        public void WorkbookWithBothSheetsAndData_HasNoErrors()
        {
            using var workbook = new XLWorkbook();
            AddSheet(workbook, "Лист1", 2);
            AddSheet(workbook, "Main Working sheet", 2);

            // Two filled rows in each required sheet count as data, so the validator should report
            // nothing.
            Assert.Empty(new DataValidator().ValidateExcelFile(workbook));
        }

        [Fact]
        public void MissingSheets_GiveOneErrorEach()
        {
            using var workbook = new XLWorkbook();
            AddSheet(workbook, "Другой", 2);

            // Assert.Equal compares the sequences item by item, so the price sheet's error must
            // come before the data sheet's.
            Assert.Equal(new[] { "Отсутствует лист 'Лист1' с ценами", "Отсутствует лист 'Main Working sheet' с данными" },
                new DataValidator().ValidateExcelFile(workbook));
        }

        [Fact]
        public void SheetWithOnlyHeader_HasNoData()
        {
            using var workbook = new XLWorkbook();
            AddSheet(workbook, "Лист1", 2);
            AddSheet(workbook, "Main Working sheet", 1);

            Assert.Equal(new[] { "Лист 'Main Working sheet' не содержит данных" },
                new DataValidator().ValidateExcelFile(workbook));
        }
    }

    public class PriceCacheTests
    {
        private static readonly string CacheFile = Path.Combine(TestFolder.AppFolder, "price_cache.json");

        [Fact]
        public void SaveCache_ThenLoadCache_GivesBackPricesAndDate()
        {
            var cache = new PriceCache();
            // Captured before saving. The date reads back to the minute only, so the lower bound
            // is widened by a minute: a save at 10:15:40 reads back as 10:15:00, which is earlier
            // than before.
            var before = DateTime.Now;
            cache.SaveCache(new Dictionary<string, decimal> { ["АИ-92"] = 205.5m, ["ДТ"] = 300m });

            Assert.True(cache.HasCache());
            Assert.Equal(new Dictionary<string, decimal> { ["АИ-92"] = 205.5m, ["ДТ"] = 300m }, cache.LoadCache());
            var saved = DateTime.ParseExact(cache.GetCacheDate(), "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            Assert.InRange(saved, before.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void CorruptCache_LoadsEmpty_AndMissingDateFile_IsUnknown()
        {
            // The cache file holds broken JSON and has no .date file beside it, and LoadCache must
            // answer an empty dictionary rather than throw. File.Delete does nothing when the file
            // is already missing, so this works whichever test runs first.
            File.WriteAllText(CacheFile, "{ не json");
            File.Delete(Path.ChangeExtension(CacheFile, ".date"));

            var cache = new PriceCache();
            Assert.Empty(cache.LoadCache());
            Assert.Equal("Неизвестно", cache.GetCacheDate());
        }
    }

    public class AppSettingsTests
    {
        private static readonly string SettingsFile = Path.Combine(TestFolder.AppFolder, "settings.json");

        [Fact]
        public void Save_ThenLoad_GivesBackSettings()
        {
            // Each value differs from the defaults checked in NullOrBrokenFile_GivesDefaults, so a
            // load that fell back to defaults would fail here.
            new AppSettings { AutoOpenResult = false, DefaultExportPath = "/tmp/отчеты", UseDarkTheme = true }.Save();

            var loaded = AppSettings.Load();
            Assert.False(loaded.AutoOpenResult);
            Assert.Equal("/tmp/отчеты", loaded.DefaultExportPath);
            Assert.True(loaded.UseDarkTheme);
        }

        [Theory]
        [InlineData("null")]
        [InlineData("не json")]
        public void NullOrBrokenFile_GivesDefaults(string content)
        {
            File.WriteAllText(SettingsFile, content);

            var loaded = AppSettings.Load();
            Assert.True(loaded.AutoOpenResult);
            Assert.False(loaded.UseDarkTheme);
        }
    }

    public class FileLoggerTests
    {
        [Fact]
        public void Log_AppendsEntryWithLevel_ToTodaysFile()
        {
            new FileLogger().Log("сбой чтения", FileLogger.LogLevel.Error);

            // Built from today's date in yyyyMMdd form, so a run that crosses midnight between Log
            // and this line would look in the next day's file.
            var logFile = Path.Combine(TestFolder.AppFolder, "Logs", $"log_{DateTime.Now:yyyyMMdd}.txt");
            // Contains rather than Equal, because an entry may carry more than level and message
            // and the file may hold earlier entries.
            Assert.Contains("[Error] сбой чтения", File.ReadAllText(logFile));
        }
    }
}
