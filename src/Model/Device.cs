using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Timers;

namespace Cyviria.MostraLog.Model
{
	/// <summary>
	/// WebStor Device as an aggregate of the physical device and its USB storage device.
	/// This class is only  a helper for the GUI application to ease communication and device state management.
	/// </summary>
	internal sealed class Device : IDisposable
	{
		#region Member Variables

		/// <summary>
		/// The drive letter fixes the data file and archive folder paths for the life of the
		/// instance.
		/// </summary>
		private readonly string driveLetter;
		private readonly string archiveFolder;
		private uint batteryState;
		private ScsiDevice scsiDevice;
		private Timer pollingTimer;
		/// <summary>
		/// Built from serial number and name on each readout.
		/// </summary>
		private string storageFileNameTemplate = string.Empty;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructs a new device instance.
		/// </summary>
		/// <param name="pnpDeviceId">PnP Device identifier.</param>
		/// <param name="devicePath">System path to the device instance.</param>
		/// <param name="driveLetter">Drive letter into which the devioce is mounted.</param>
		public Device(string pnpDeviceId, string devicePath, string driveLetter)
		{
			PnPDeviceId = pnpDeviceId;
			this.driveLetter = driveLetter;
			// The SCSI handle opens on construction; IsConnected stays true until Dispose clears
			// it.
			scsiDevice = new ScsiDevice(this.driveLetter);
			archiveFolder = MostraLogDataSet.ConstructDeviceArchiveFolderName(this.driveLetter);
			Config = new DeviceConfiguration();
		}

		#endregion

		#region Events

		/// <summary>
		/// Event raised when the battery state field has changed.
		/// </summary>
		public event EventHandler BatteryStateChanged;

		#endregion

		#region Properties

		/// <summary>
		/// System unique device identifier. The physical device can be reconnected with a different volume
		/// letter, but the PnP instance identifier will be the same, and it is only this property that can be
		/// used for volume change filtering.
		/// </summary>
		public string PnPDeviceId { get; private set; }

		/// <summary>
		/// The user chosen device name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The device serial number as a string
		/// </summary>
		public string SerialNumber { get; private set; }

		/// <summary>
		/// Check if the device and it's physical device is currently connected to the system.
		/// </summary>
		public bool IsConnected { get { return scsiDevice != null; } }

		/// <summary>
		/// Check if the current data file exists.
		/// </summary>
		public bool IsCurrentDataAvailable { get { return File.Exists(DataFile); } }

		/// <summary>
		/// Check if the download archive directory exists.
		/// </summary>
		public bool IsArchiveAvailable { get { return Directory.Exists(archiveFolder); } }

		/// <summary>
		/// Full name of the data file. Will be set after first refresh.
		/// </summary>
		public string DataFile { get; private set; }

		/// <summary>
		/// Collection of data files currently cataloged in the archive folder.
		/// </summary>
		public IEnumerable<string> ArchiveFiles { get { return MostraLogDataSet.GetDataFiles(archiveFolder); } }

		/// <summary>
		/// Device's current clock time in local time zone.
		/// </summary>
		public DateTime Clock { get; set; }

		/// <summary>
		/// Current battery state: 0=empty, 1=low but functioning, 2=good
		/// </summary>
		public uint BatteryState
		{
			get { return batteryState; }
			private set
			{
				// The event fires only on an actual change, not on every poll.
				if (value != batteryState)
				{
					batteryState = value;
					OnBatteryStateChanged();
				}
			}
		}

		/// <summary>
		/// Device configuration and status
		/// </summary>
		public DeviceConfiguration Config { get; private set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// Converts the instance to a user friendly name (device name and serial number).
		/// </summary>
		/// <returns>String instance.</returns>
		public override string ToString()
		{
			return $"{Name} ({SerialNumber})";
		}

		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			// The timer is only detached, not stopped or disposed, because it is supplied by the
			// caller and may be shared.
			if (pollingTimer != null)
			{
				pollingTimer.Elapsed -= PollingTimer_Elapsed;
				pollingTimer = null;
			}

			if (scsiDevice != null)
			{
				scsiDevice.Dispose();
				scsiDevice = null;
			}
		}

		#endregion

		#region Public Operations

		/// <summary>
		/// Initialize the device instacne with a timer for polling changes while it's plugged in.
		/// </summary>
		public bool Initialize(Timer pollingTimer)
		{
			if (pollingTimer == null)
				return false;

			// A second call with a timer is a no-op that reports success without reading the
			// device again.
			if (this.pollingTimer != null)
				return true;

			this.pollingTimer = pollingTimer;
			this.pollingTimer.Elapsed += PollingTimer_Elapsed;

			try
			{
				// Device errors during the first readout are turned into a false result; Refresh
				// does not catch them.
				return ReadOutDevice();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Refreshes the device property set.
		/// </summary>
		public bool Refresh()
		{
			return ReadOutDevice();
		}

		/// <summary>
		/// Saves the configuration data to the currently connected device.
		/// </summary>
		public bool SaveConfiguration()
		{
			if (!IsConnected)
				return false;

			// Limits are sent as tenths: 23.5 degrees is stored as 235, rounded to the nearest
			// tenth.
			var config = new ScsiDevice.ConfigResponse
			{
				DeviceName = Encoding.ASCII.GetBytes(Name).ToZeroPaddedArray(32),
				LcdContrast = Config.LcdContrast,
				IrSampleInterval = Config.IrSampleInterval,
				AlarmHumidityMax = (int)Math.Round(Config.HumidityAlertAbove * 10),
				AlarmHumidityMin = (int)Math.Round(Config.HumidityAlertBelow * 10),
				AlarmTemperatureMax = (int)Math.Round(Config.TemperatureAlertAbove * 10),
				AlarmTemperatureMin = (int)Math.Round(Config.TemperatureAlertBelow * 10),
				TemperatureUnit = (uint)Config.TemperatureUnit,
				MeasurementInterval = Config.RecordingInterval * 60,	// in seconds
				AlarmDelay = Config.AlertDelay * 60 * 60,				// in seconds
				AlarmInsensitiveDelay = Config.AlertInsensitiveDelay * 60 * 60 // in seconds
			};

			return scsiDevice.StoreConfig(config);
		}

		/// <summary>
		/// Saves the configuration data and settings to the currently connected device.
		/// </summary>
		/// <param name="config">Configuration instance to write to the device.</param>
		public bool SaveConfiguration(DeviceConfiguration config)
		{
			// overwrite existing configuration while keeping original instance intact
			Config = config.Clone();

			// request write
			return SaveConfiguration();
		}

		/// <summary>
		/// Writes the current PC clock value to the storage device's clock.
		/// </summary>
		public bool SaveClock()
		{
			if (!IsConnected)
				return false;

			// The device clock holds UTC; RefreshCurrentState converts it back to local time.
			var now = DateTime.UtcNow;
			var clock = new ScsiDevice.Clock
			{
				Year = (ushort)now.Year,
				Month = (byte)now.Month,
				Day = (byte)now.Day,
				Hour = (byte)now.Hour,
				Minutes = (byte)now.Minute,
				Seconds = (byte)now.Second
			};

			// store current time in UTC into the device
			return scsiDevice.StoreClock(clock);
		}

		/// <summary>
		/// Deletes the storage contents.
		/// </summary>
		public bool ClearData()
		{
			try
			{
				// If the data file delete throws, the archive folder is left untouched and false
				// is returned.
				File.Delete(DataFile);
				if (IsArchiveAvailable)
					Directory.Delete(archiveFolder, recursive: true);

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Downloads the data log from the device to PC disk and archives it.
		/// </summary>
		/// <param name="storageFolder">Storage base folder or null to skip saving the file there.</param>
		/// <param name="progressReporter">Callback function to report progress. The value is between 0 and 1, indicating progress.</param>
		/// <param name="cancellation">Callback function to check for cancellation. Returns true if process should be cancelled.</param>
		/// <returns>If succeeded the full path to the local destination file, or null if failed or cancelled.</returns>
		public string DownloadData(string storageFolder, Action<double> progressReporter, Func<bool> cancellation)
		{
			// The archive copy is made only after a successful download, and its own result is
			// ignored.
			string localFile = MostraLogDataSet.DownloadFile(DataFile, storageFolder, progressReporter, cancellation);
			if (localFile != null)
				MostraLogDataSet.ArchiveFile(DataFile, archiveFolder);

			return localFile;
		}

		/// <summary>
		/// Downloads the given archive files from the device to PC disk.
		/// </summary>
		/// <param name="files">List of file names to download.</param>
		/// <param name="storageFolder">Storage base folder or null to skip saving the file there.</param>
		/// <param name="progressReporter">Callback function to report progress. The value is between 0 and 1, indicating progress.</param>
		/// <param name="cancellation">Callback function to check for cancellation. Returns true if process should be cancelled.</param>
		/// <returns>A list of the full paths to the download file destinations for any succeeded download, or an empty list of nothing succeeded.</returns>
		public IEnumerable<string> DownloadArchive(IEnumerable<string> files, string storageFolder, Action<double> progressReporter, Func<bool> cancellation)
		{
			// a list of local full file name paths for all successfully downloaded files
			var localFiles = new List<string>();

			// Failed or cancelled files are skipped, and each file reports progress from 0 to 1
			// separately.
			foreach (var file in files)
			{
				var localFile = MostraLogDataSet.DownloadFile(file, storageFolder, progressReporter, cancellation);
				if (localFile != null)
					localFiles.Add(localFile);
			}

			return localFiles;
		}

		#endregion

		#region Misc Methods

		private void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// A poll after Dispose is ignored, since the connection check fails once the device is
			// released.
			if (IsConnected)
				RefreshCurrentState();
		}

		/// <summary>
		/// Refresh the device's battery and clock states.
		/// </summary>
		private void RefreshCurrentState()
		{
			// A null result leaves the previous battery state and clock in place.
			var devState = scsiDevice.GetCurrentState();
			if (devState != null)
			{
				var state = (ScsiDevice.StateResponse)devState;

				BatteryState = state.BatteryState;
				// An invalid date from the device makes this constructor throw.
				Clock = new DateTime(
					state.Clock.Year,
					state.Clock.Month,
					state.Clock.Day,
					state.Clock.Hour,
					state.Clock.Minutes,
					state.Clock.Seconds,
					DateTimeKind.Utc).ToLocalTime();
			}
		}

		/// <summary>
		/// Read out the device's state from the physical device and SCSI partition file-system.
		/// </summary>
		private bool ReadOutDevice()
		{
			// Get device credentials from the physical device
			var devConfig = scsiDevice.GetCurrentConfig();
			if (devConfig == null)
				return false;

			var config = (ScsiDevice.ConfigResponse)devConfig;

			// obtain the device ID first, as it is needed for the data file name
			try
			{
				// Trailing zero bytes from the fixed-size field are removed; any decode failure
				// gives "0".
				SerialNumber = Encoding.ASCII.GetString(config.SerialNumber).TrimEnd(new char[] { '\0' });
			}
			catch
			{
				SerialNumber = "0";
			}

			// deal with the serial number first as other properties are dependent on it.
			DataFile = MostraLogDataSet.ConstructDeviceDataFileName(driveLetter, SerialNumber);

			// then the names
			try
			{
				Name = Encoding.ASCII.GetString(config.DeviceName).TrimEnd(new char[] { '\0' });
			}
			catch
			{
				Name = string.Empty;
			}

			// update the storage folder name
			var devNameStr = Utilities.ReplaceInvalidPathChars(SerialNumber) + " " + Utilities.ReplaceInvalidPathChars(Name);
			// For example serial "123" and name "Cellar" give "123 Cellar\\123 Cellar ".
			storageFileNameTemplate = Path.Combine(devNameStr, devNameStr + " ");

			// now update the config
			Config.RecordingInterval = config.MeasurementInterval / 60;
			Config.IrSampleInterval = config.IrSampleInterval;
			Config.LcdContrast = config.LcdContrast;
			Config.TemperatureUnit = (TemperatureUnit)config.TemperatureUnit;
			Config.AlertDelay = config.AlarmDelay / 3600;
			Config.AlertInsensitiveDelay = config.AlarmInsensitiveDelay / 3600;
			// Tenths become degrees: 235 reads as 23.5.
			Config.TemperatureAlertAbove = config.AlarmTemperatureMax / 10.0;
			Config.TemperatureAlertBelow = config.AlarmTemperatureMin / 10.0;
			Config.HumidityAlertAbove = config.AlarmHumidityMax / 10.0;
			Config.HumidityAlertBelow = config.AlarmHumidityMin / 10.0;

			// The clock and battery are read after the configuration so one readout fills all
			// fields.
			RefreshCurrentState();

			return true;
		}

		/// <summary>
		/// Raises the BatteryStateChanged event.
		/// </summary>
		private void OnBatteryStateChanged()
		{
			BatteryStateChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion
	}
}
