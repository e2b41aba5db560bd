/*
 * Tests the Device model and the view models built on it against the logger reached through
 * ScsiDevice, covering reading and scaling the configuration, setting the clock, downloading and
 * archiving data, clearing, writing configuration from the dialogs, and renaming. It also covers
 * the failure paths: a busy logger, a missing device, bad limits and a failed download. The
 * constructor opens a ScsiDevice on a drive folder under a random temp root, then a Device on the
 * same drive. Dispose releases them in reverse order and deletes the root. Open makes a second
 * Device so a test can read back what the first one wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Input;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.ViewModel;
using Xunit;

namespace MostraLog.Tests
{
    /// <summary>
    /// The logger jobs (clock, download, archive, clearing, configuration, renaming) against the one
    /// in-memory logger of stubs/kernel32 (LD_PRELOAD). Its state outlives a Device, so every test first
    /// sets what it checks; all device tests stay in this class to run in turn.
    /// </summary>
    public sealed class DeviceTests : IDisposable
    {
        /// <summary>
        /// A status line, the header line naming each column, and two records; the status line
        /// makes downloads land in "10000001 Office".
        /// </summary>
        const string Data = "Device-ID 10000001\tDevice name Office\n"
            + "Date\tTime\tUnit\tRH int\tT int\tDP int\tAH int\tT alarm\tRH alarm\tRH ext\tT ext\tDP ext\tAH ext\tT ext alarm\tRH ext alarm\tT alarm above\tT alarm below\tRH alarm above\tRH alarm below\n"
            + "11.03.2024\t08:00:00\tC\t46,7\t22,4C\t10,4C\t9,2\t0\t0\t---\t---\t---\t---\t---\t---\t30,0C\t10,0C\t70,0\t30,0\n"
            + "11.03.2024\t08:10:00\tC\t46,3\t22,5C\t10,4C\t9,2\t0\t0\t---\t---\t---\t---\t---\t---\t30,0C\t10,0C\t70,0\t30,0\n";

        /// <summary>
        /// Only a path; the folders under it are made by the constructor and by the device
        /// operations.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string drive, storage;
        readonly ScsiDevice scsi;
        readonly Device device;

        public DeviceTests()
        {
            // The drive is a folder literally named "E:" under root, handed to both ScsiDevice and
            // Device.
            drive = Path.Combine(root, "E:");
            storage = Path.Combine(root, "Storage");
            scsi = new ScsiDevice(drive);
            device = Open();
            // The folder of the logger's data file is made here so tests can write current data to
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(device.DataFile));
        }

        public void Dispose()
        {
            // The device is released before the ScsiDevice it talks through.
            device.Dispose();
            scsi.Dispose();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The archive folder on the logger drive; files put here are what ArchiveFiles counts.
        /// </summary>
        string ArchiveFolder => Path.Combine(drive + @"\", "Archive");

        Device Open()
        {
            var d = new Device("pnp", "path", drive);
            // Initialize must succeed, or every test using this Device fails at construction.
            Assert.True(d.Initialize(new System.Timers.Timer()));
            return d;
        }

        /// <summary>
        /// Turns CRLF into LF so a copy can be compared with Data, which uses bare \n.
        /// </summary>
        static string Text(string file) => File.ReadAllText(file).Replace("\r\n", "\n");

        [Fact]
        public void InitializeReadsAndScalesTheLoggerConfig()
        {
            Assert.True(scsi.StoreConfig(new ScsiDevice.ConfigResponse
            {
                DeviceName = Encoding.ASCII.GetBytes("Office".PadRight(32, '\0')),
                MeasurementInterval = 900, IrSampleInterval = 7, LcdContrast = -2, TemperatureUnit = 1,
                AlarmDelay = 7200, AlarmInsensitiveDelay = 10800,
                AlarmTemperatureMax = 775, AlarmTemperatureMin = 415, AlarmHumidityMax = 655, AlarmHumidityMin = 205
            }));
            using (var d = Open())
            {
                var c = d.Config;
                Assert.Equal(("10000001", "Office"), (d.SerialNumber, d.Name));
                Assert.Equal((15, 7, -2, TemperatureUnit.Fahrenheit, 2, 3),
                    (c.RecordingInterval, c.IrSampleInterval, c.LcdContrast, c.TemperatureUnit, c.AlertDelay, c.AlertInsensitiveDelay));
                Assert.Equal((77.5, 41.5, 65.5, 20.5),
                    (c.TemperatureAlertAbove, c.TemperatureAlertBelow, c.HumidityAlertAbove, c.HumidityAlertBelow));
            }
        }

        [Fact]
        public void SaveClockSetsTheLoggerClockToNow()
        {
            // The stored clock is read as UTC; Device.Clock is that time converted to local time,
            // allowed up to two seconds later.
            Assert.True(scsi.StoreClock(new ScsiDevice.Clock { Year = 2001, Month = 2, Day = 3, Hour = 4 }));
            Assert.True(device.Refresh());
            Assert.InRange((device.Clock - new DateTime(2001, 2, 3, 4, 0, 0, DateTimeKind.Utc).ToLocalTime()).TotalSeconds, 0, 2);

            // SaveClock writes the PC's current time, which Refresh must read back within five
            // seconds of now.
            Assert.True(device.SaveClock());
            Assert.True(device.Refresh());
            Assert.InRange((device.Clock - DateTime.Now).TotalSeconds, -5, 5);

            // While another call holds the logger past the timeout, nothing is stored and failure is reported.
            var busy = (SemaphoreSlim)typeof(ScsiDevice).GetField("scsiSemaphore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scsi);
            // Taking ScsiDevice's private semaphore makes it look busy, so both store calls below
            // must return false instead of writing.
            busy.Wait();
            try
            {
                Assert.False(scsi.StoreClock(new ScsiDevice.Clock { Year = 2001, Month = 2, Day = 3 }));
                Assert.False(scsi.StoreConfig(new ScsiDevice.ConfigResponse { DeviceName = new byte[32] }));
            }
            finally
            {
                // Released in finally so Dispose and any later call on scsi are not blocked.
                busy.Release();
            }
        }

        [Fact]
        public void DownloadDataStoresTheFileAndArchivesItOnTheLogger()
        {
            // Puts Data on the logger as its current data file.
            File.WriteAllText(device.DataFile, Data);

            var local = device.DownloadData(storage, p => { }, () => false);

            Assert.Equal(Path.Combine(storage, "10000001 Office"), Path.GetDirectoryName(local));
            Assert.Equal(Data, Text(local));
            // After a download the logger reports no current data and holds one archive file with
            // the same text, compared raw because it is the logger's own copy.
            Assert.False(device.IsCurrentDataAvailable);
            Assert.Equal(Data, File.ReadAllText(device.ArchiveFiles.Single()));
        }

        [Fact]
        public void ArchiveDownloadsTheCheckedFiles()
        {
            Directory.CreateDirectory(ArchiveFolder);
            // Archive files are named by device ID and timestamp.
            File.WriteAllText(Path.Combine(ArchiveFolder, "10000001 2024-03-10 08-00-00.txt"), Data);
            File.WriteAllText(Path.Combine(ArchiveFolder, "10000001 2024-03-11 08-00-00.txt"), Data);
            var vm = new WindowDeviceArchiveViewModel(device);
            vm.ReadArchive();
            Assert.Equal(2, vm.AvailableFiles.Count());
            // Download stays disabled until at least one archive file is checked.
            Assert.False(((ICommand)vm.DownloadCommand).CanExecute(null));

            vm.AvailableFiles.First().IsChecked = true;
            Assert.True(((ICommand)vm.DownloadCommand).CanExecute(null));

            var local = device.DownloadArchive(vm.AvailableFiles.Where(f => f.IsChecked).Select(f => f.FullFileName), storage, p => { }, () => false);
            Assert.Equal(Data, Text(local.Single()));
            Assert.Equal(2, device.ArchiveFiles.Count());
        }

        [Fact]
        public void ClearDataRemovesCurrentDataAndArchive()
        {
            File.WriteAllText(device.DataFile, Data);
            Directory.CreateDirectory(ArchiveFolder);
            File.WriteAllText(Path.Combine(ArchiveFolder, "10000001 2024-03-10 08-00-00.txt"), Data);

            // One call removes both the current data and the archive.
            Assert.True(device.ClearData());
            Assert.False(device.IsCurrentDataAvailable);
            Assert.False(device.IsArchiveAvailable);

            // A logger without an archive yet is cleared as well.
            File.WriteAllText(device.DataFile, Data);
            Assert.True(device.ClearData());
            Assert.False(device.IsCurrentDataAvailable);
        }

        [Fact]
        public async Task ConfigurationDialogWritesItsValuesToTheLogger()
        {
            // The year 2001 makes it plain whether the dialog shows the logger's clock or the
            // PC's.
            Assert.True(scsi.StoreClock(new ScsiDevice.Clock { Year = 2001, Month = 2, Day = 3, Hour = 4 }));
            Assert.True(device.Refresh());
            var vm = new WindowDeviceConfigurationViewModel(device);

            // The dialog's clock ticks on with the logger's clock, not the PC's.
            var frame = new DispatcherFrame();
            // Runs this thread's dispatcher for 1.5 seconds so the view model's timer ticks before
            // the clock is compared.
            new DispatcherTimer(TimeSpan.FromSeconds(1.5), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
            Dispatcher.PushFrame(frame);
            Assert.Equal(device.Clock, vm.DeviceClock);
            Assert.Equal(2001, vm.DeviceClock.Year);
            vm.TemperatureUnit = TemperatureUnit.Celsius;
            // 150 is rejected as a Celsius limit by the setter throwing ValidationException.
            Assert.Throws<ValidationException>(() => vm.TemperatureAlertAbove = "150");
            vm.DeviceName = "Cellar";
            vm.RecordingInterval = 20;
            vm.IsIrActive = true;
            vm.IrSampleInterval = 4;
            vm.LcdContrast = 3;
            vm.AlertDelay = 5;
            vm.AlertInsensitiveDelay = 6;
            vm.TemperatureAlertAbove = "35";
            vm.TemperatureAlertBelow = "-5";
            vm.HumidityAlertAbove = "80";
            vm.HumidityAlertBelow = "10";

            // A successful save sets CloseTrigger.
            await vm.SaveCommand.Execute();
            Assert.True(vm.CloseTrigger);

            // A fresh Device reads the configuration back from the logger rather than from the
            // first one's cache.
            using (var d = Open())
            {
                var c = d.Config;
                Assert.Equal("Cellar", d.Name);
                Assert.Equal((20, 4, -3, TemperatureUnit.Celsius, 5, 6),
                    (c.RecordingInterval, c.IrSampleInterval, c.LcdContrast, c.TemperatureUnit, c.AlertDelay, c.AlertInsensitiveDelay));
                Assert.Equal((35.0, -5.0, 80.0, 10.0),
                    (c.TemperatureAlertAbove, c.TemperatureAlertBelow, c.HumidityAlertAbove, c.HumidityAlertBelow));
            }
        }

        [Fact]
        public async Task RenameWritesTheNameToTheLogger()
        {
            var vm = new DeviceViewModel(device, storage);
            ((ICommand)vm.ChangeDeviceNameCommand).Execute(null);
            Assert.True(vm.EditDeviceNameIsVisible);
            vm.NameToChange = "Lab";

            // Writes NameToChange to the logger and leaves edit mode.
            await vm.FinishedChangeDeviceNameCommand.Execute();
            Assert.False(vm.EditDeviceNameIsVisible);

            using (var d = Open())
                Assert.Equal("Lab", d.Name);

            // A logger unplugged before the save keeps its name, and so does the view.
            ((ICommand)vm.ChangeDeviceNameCommand).Execute(null);
            vm.NameToChange = "Hall";
            // Disposing the device acts as unplugging it, so the save that follows fails; the name
            // stays "Lab" in both the view model and the device, and the view returns to showing
            // the name.
            device.Dispose();
            await vm.FinishedChangeDeviceNameCommand.Execute();
            Assert.Equal(("Lab", "Lab", false, true), (vm.Name, device.Name, vm.EditDeviceNameIsVisible, vm.ShowDeviceNameIsVisible));
        }

        [Fact]
        public async Task StandardConfigurationIsWrittenToTheLogger()
        {
            // The IR interval starts at 9; saving with IR inactive must replace it with
            // DeviceConfiguration.IrOff.
            var config = new DeviceConfiguration { IrSampleInterval = 9 };
            var vm = new WindowStandardConfigurationViewModel(config);
            vm.TemperatureUnit = TemperatureUnit.Fahrenheit;
            vm.RecordingInterval = 10;
            vm.IsIrActive = false;
            vm.LcdContrast = 4;
            vm.AlertDelay = 1;

            // A limit that is no number stops the save; the window stays open.
            vm.HumidityAlertBelow = "x";
            await vm.SaveCommand.Execute();
            Assert.False(vm.CloseTrigger);

            vm.HumidityAlertBelow = "15";
            // With a numeric limit the same save now succeeds.
            await vm.SaveCommand.Execute();
            Assert.True(vm.CloseTrigger);
            // After the switch to Fahrenheit, the temperature limits hold 211.8 and 32.0.
            Assert.Equal((TemperatureUnit.Fahrenheit, 10, DeviceConfiguration.IrOff, -4, 211.8, 32.0, 15.0),
                (config.TemperatureUnit, config.RecordingInterval, config.IrSampleInterval, config.LcdContrast,
                config.TemperatureAlertAbove, config.TemperatureAlertBelow, config.HumidityAlertBelow));

            Assert.True(device.SaveConfiguration(config));
            var raw = scsi.GetCurrentConfig().Value;
            // Raw values: Fahrenheit is 1, 10 minutes becomes 600 seconds, IrOff becomes
            // int.MaxValue, an alert delay of 1 becomes 3600 seconds, and the limits are stored in
            // tenths, so 211.8, 32.0 and 15 become 2118, 320 and 150.
            Assert.Equal((1u, 600, int.MaxValue, -4, 3600, 2118, 320, 150),
                (raw.TemperatureUnit, raw.MeasurementInterval, raw.IrSampleInterval, raw.LcdContrast,
                raw.AlarmDelay, raw.AlarmTemperatureMax, raw.AlarmTemperatureMin, raw.AlarmHumidityMin));
        }

        [Fact]
        public async Task FailedDownloadNotifiesNobody()
        {
            // A data file without a status line makes the download fail.
            File.WriteAllText(device.DataFile, "no status line\n");
            var vm = new DeviceViewModel(device, storage);
            var notified = false;
            vm.DataFilesDownloaded += (s, e) => notified = true;

            // The command completes without throwing; only the absence of the DataFilesDownloaded
            // event is checked.
            await vm.DownloadFromDeviceCommand.Execute();

            Assert.False(notified);
        }

        [Fact]
        public void PendingLimitErrorsNeitherLoopNorBlockDefaults()
        {
            var vm = new WindowStandardConfigurationViewModel(new DeviceConfiguration());
            // Limits are text in the current language's number format, so they are parsed with it.
            Func<string, double> value = text => double.Parse(text, Cyviria.MostraLog.Localization.CurrentLanguage);
            Assert.Throws<ValidationException>(() => vm.HumidityAlertAbove = "150");
            // Reports the pending error as the view would; a valid value set afterwards must still
            // be taken.
            vm.NotifyValidationResult(false);

            vm.HumidityAlertAbove = "80";
            Assert.Equal(80.0, value(vm.HumidityAlertAbove));

            Assert.Throws<ValidationException>(() => vm.TemperatureAlertAbove = "150");
            // Defaults are restored even while an invalid temperature limit is pending.
            vm.SetDefaultsCommand.Execute();
            Assert.Equal(new DeviceConfiguration().TemperatureAlertAbove, value(vm.TemperatureAlertAbove));
        }
    }
}
