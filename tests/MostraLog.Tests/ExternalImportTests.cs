/*
 * Tests WindowExternalDataImportViewModel importing a text file in delimited and fixed-width form,
 * converting temperatures to Celsius, skipping bad lines with messages, and validating the
 * delimiter and field-width inputs. Each test writes its lines to one temp file, deleted in
 * Dispose, and opens the view model on it with the file's temperature unit. Refresh triggers a
 * preview rebuild and waits for it. Import then maps each field to a column and runs the import.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Cyviria.MostraLog;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.ViewModel;
using Xunit;

namespace MostraLog.Tests
{
    public class ExternalImportTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file; Open overwrites it with the test's lines.
        /// </summary>
        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        WindowExternalDataImportViewModel Open(TemperatureUnit fileUnits, params string[] lines)
        {
            File.WriteAllLines(file, lines);
            return new WindowExternalDataImportViewModel(TemperatureUnit.Celsius) { SelectedFile = file, TemperatureUnit = fileUnits };
        }

        // The preview is built on a pool thread and then resets every assignment to -1; waiting for the
        // last reset makes the assignments made afterwards stick.
        static void Refresh(WindowExternalDataImportViewModel vm, Action start)
        {
            // Setting every index to 0 first lets the wait below see the -1 written by the new
            // preview and not one left from before.
            foreach (var a in vm.DataAssignment)
                a.FieldIndex = 0;
            start();
            // Gives up after ten seconds, failing the test.
            Assert.True(SpinWait.SpinUntil(() => vm.DataAssignment.Last().FieldIndex == -1, 10000));
        }

        static DataRecord[] Import(WindowExternalDataImportViewModel vm)
        {
            // Assigns each field the column numbered by its property's enum value.
            foreach (var a in vm.DataAssignment)
                a.FieldIndex = (int)a.Property;
            Assert.True(vm.IsDataAssignmentDone);
            // Blocks until the import task ends.
            vm.ImportCommand.Execute().Wait();
            return vm.ImportedRecords.ToArray();
        }

        [Fact]
        public void ImportsDelimitedFahrenheitFileIntoCelsius()
        {
            var vm = Open(TemperatureUnit.Fahrenheit, "Logger export", "Date\tTime\tTemperature\tHumidity",
                "31.12.2016\t21:00\t68,0\t50,0", "31.12.2016\t21:10\twarm\t50,0", "31.12.2016\t21:20\t77,0\t40,0", "31.12.2016\t21:30\t70,0");
            Refresh(vm, () => ((ICommand)vm.RefreshPreviewCommand).Execute(null));
            Assert.Equal(new[] { "Date", "Time", "Temperature", "Humidity" }, vm.ImportedFields);
            Assert.Equal(3, vm.PreviewData.Rows.Count);

            var records = Import(vm);
            Assert.Equal(2, records.Length);
            // The timestamp is the file's time as written, with no zone shift.
            Assert.Equal(new DateTime(2016, 12, 31, 21, 0, 0), records[0].TimestampUtc);
            Assert.All(records, r => Assert.Equal(TemperatureUnit.Celsius, r.TemperatureUnit));
            // 68 °F becomes 20 °C and 77 °F becomes 25 °C; 20 °C at 50 % gives an absolute
            // humidity of 8.64, the same as in RecordTests.
            Assert.Equal(20, records[0].Temperature, 9);
            Assert.Equal(50, records[0].Humidity, 9);
            Assert.Equal(8.64, records[0].HumidityAbs, 2);
            Assert.Equal(25, records[1].Temperature, 9);
            // False here, where two lines were skipped.
            Assert.False(vm.IsImportSuccessful);
            Assert.Equal(new[]
            {
                string.Format(Localization.GetValue("stringLineSkipped"), 4, Localization.GetValue("stringBadTemperature")),
                string.Format(Localization.GetValue("stringLineSkipped"), 6, Localization.GetValue("stringWrongFieldCount"))
            }, vm.ImportMessages);
        }

        [Fact]
        public void ImportsFixedWidthFile()
        {
            // Columns are ten characters wide, which the default field width splits correctly
            // since this test sets none.
            var vm = Open(TemperatureUnit.Celsius, "Logger export", "Date      Time      Temp      Hum", "31.12.201621:00     20,5      55,0");
            Refresh(vm, () => vm.IsDelimitedConfigSelected = false);
            // Fixed-width names keep their padding, so they are trimmed before comparing.
            Assert.Equal(new[] { "Date", "Time", "Temp", "Hum" }, vm.ImportedFields.Select(f => f.Trim()));

            var record = Assert.Single(Import(vm));
            Assert.Equal(new DateTime(2016, 12, 31, 21, 0, 0), record.TimestampUtc);
            Assert.Equal(20.5, record.Temperature, 9);
            Assert.Equal(55, record.Humidity, 9);
            Assert.True(vm.IsImportSuccessful);
        }

        [Fact]
        public void ValidationReportsEmptyDelimiterAndBadFieldWidth_ClearedWidthLeavesDelimitedPreview()
        {
            var vm = Open(TemperatureUnit.Celsius, "x");
            Refresh(vm, () => vm.SelectedFieldDelimiter = FieldDelimiter.Custom);
            // An empty custom delimiter shows an error through the indexer and leaves the format
            // unconfigured; setting ";" clears both.
            vm.CustomDelimiter = "";
            Assert.NotEmpty(vm["CustomDelimiter"]);
            Assert.False(vm.IsDataFormatConfigured);
            Refresh(vm, () => vm.CustomDelimiter = ";");
            Assert.Empty(vm["CustomDelimiter"]);
            Assert.True(vm.IsDataFormatConfigured);

            Refresh(vm, () => vm.IsDelimitedConfigSelected = false);
            // Zero, a non-number and an empty width are each rejected.
            foreach (var width in new[] { "0", "x", "" })
            {
                vm.FieldWidth = width;
                Assert.NotEmpty(vm["FieldWidth"]);
                Assert.False(vm.IsDataFormatConfigured);
            }

            // Back to delimited with the width still cleared: the preview is built again.
            Refresh(vm, () => vm.IsDelimitedConfigSelected = true);
            Assert.True(vm.IsDataFormatConfigured);
            Assert.NotNull(vm.PreviewData);
        }
    }
}
