using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Cyviria.MostraLog.View;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// View model class for a device.
	/// </summary>
	internal sealed class DeviceViewModel : BindableBase
	{
		#region Private Fields

		private readonly string storageFolder;

		private uint batteryState;

		private string name;

		private string serialNumber;

		private bool editDeviceNameIsVisible;

		private string nameToChange = String.Empty;

		private bool showDeviceNameIsVisible = true;

		#endregion

		#region Events

		/// <summary>
		/// An event that notifies when data files have been downloaded from the device.
		/// </summary>
		public event EventHandler<DataFileDownloadedEventArgs> DataFilesDownloaded;

		#endregion

		#region Constructor

		/// <summary>
		/// Subscribes to the device's battery events; Detach must be called to unsubscribe before
		/// this view model is dropped.
		/// </summary>
		public DeviceViewModel(Device device, string storageFolder)
		{
			this.Device = device;
			this.storageFolder = storageFolder;

			name = device.Name;
			serialNumber = device.SerialNumber;
			batteryState = device.BatteryState;
			this.Device.BatteryStateChanged += this.Device_BatteryStateChanged;

			DownloadFromDeviceCommand = DelegateCommand.FromAsyncHandler(DownloadFromDevice, CanDownloadFromDevice);
			ConfigureDeviceCommand = DelegateCommand.FromAsyncHandler(ConfigureDevice);
			ClearDeviceCommand = DelegateCommand.FromAsyncHandler(ClearDevice, CanClearDevice);
			ShowArchiveCommand = DelegateCommand.FromAsyncHandler(ShowArchive, CanShowArchive);
			this.ChangeDeviceNameCommand = new DelegateCommand(this.ChangeDeviceName);
			this.FinishedChangeDeviceNameCommand = DelegateCommand.FromAsyncHandler(this.FinishedChangeDeviceName);
		}

		#endregion

		#region Public Properties

		public Device Device
		{
			get;
			private set;
		}

		public DelegateCommand ConfigureDeviceCommand
		{
			get;
			private set;
		}

		public DelegateCommand DownloadFromDeviceCommand
		{
			get;
			private set;
		}

		public DelegateCommand ClearDeviceCommand
		{
			get;
			private set;
		}

		public DelegateCommand ShowArchiveCommand
		{
			get;
			private set;
		}

		public DelegateCommand ChangeDeviceNameCommand
		{
			get;
			private set;
		}

		public DelegateCommand FinishedChangeDeviceNameCommand
		{
			get;
			private set;
		}

		public uint BatteryState
		{
			get { return batteryState; }
			private set { SetProperty(ref batteryState, value); }
		}

		public string Name
		{
			get { return name; }
			private set { SetProperty(ref name, value); }
		}
		public string NameToChange
		{
			get { return nameToChange; }
			set {
				SetProperty(ref nameToChange, value);
				// SetProperty already raises the notification when the value changes; this raises
				// it again even when unchanged.
				this.OnPropertyChanged(() => this.NameToChange);
			}
		}

		public string SerialNumber
		{
			get { return serialNumber; }
			private set { SetProperty(ref serialNumber, value); }
		}

		public bool ShowDeviceNameIsVisible
		{
			get { return showDeviceNameIsVisible; }
			set { SetProperty(ref showDeviceNameIsVisible, value); }
		}

		public bool EditDeviceNameIsVisible
		{
			get { return editDeviceNameIsVisible; }
			set { SetProperty(ref editDeviceNameIsVisible, value); }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Detaches the current view model from the current device.
		/// </summary>
		public void Detach()
		{
			// After this Device is null, so commands and handlers reading Device must not run on a
			// detached view model.
			this.Device.BatteryStateChanged -= this.Device_BatteryStateChanged;
			this.Device = null;
		}

		#endregion

		#region Private Methods

		private bool CanDownloadFromDevice()
		{
			return this.Device.IsCurrentDataAvailable;
		}

		private async Task DownloadFromDevice()
		{
			// ToEnumerable runs inside Task.Run in Download, so the device read happens on a
			// worker thread and the result reaches the listener as a sequence.
			await Download(
				(p, c) =>
				Device.DownloadData(storageFolder, p, c)?.ToEnumerable() ?? Enumerable.Empty<string>())
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Shared by current and archive downloads; the action gets a progress reporter and a
		/// cancel query, and returns the downloaded file paths.
		/// </summary>
		private async Task Download(Func<Action<double>, Func<bool>, IEnumerable<string>> downloadAction)
		{
			// show a page to give information to the user that we are processing files read from the device
			var progressController = await UserInteractionService.Instance.ShowProgressDialog(
				Localization.GetValue("stringReadingData"),
				Localization.GetValue("stringDontDisconnect"),
				isCancelable: true,
				isIndeterminate: false);

			// keep track of a possible error message
			string errorMessage = null;

			// now create delegates for the worker function to report progress and check user request to cancel
			progressController.SetProgress(0);
			var progressReporter = new Action<double>(
				p =>
				{
					progressController.SetProgress(p);
				});
			var cancelled = false;
			// The flag is set on the UI side and read by the worker through the closure passed to
			// the download action.
			var canceller = new EventHandler((s, e) => cancelled = true);
			progressController.Canceled += canceller;


			// we want to have a copy of the list file of downloaded paths for the next WPM
			IEnumerable<string> downloadedFiles = null;

			// do the actual work and exit sure that the progressController is closed even on exceptions
			// including error messages for informing the user about them
			try
			{
				downloadedFiles = await Task.Run(
				() => downloadAction(
					progressReporter,
					() => cancelled));
				UpdateCommandsAvailability();
			}
			catch (Exception ex)
			{
				// Inner exception text is preferred because exceptions from the worker often wrap
				// the real cause.
				var errorDetails = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
				errorMessage = Localization.GetValue("stringFailedDownloading") + ": " + errorDetails;
			}
			finally
			{
				progressController.Canceled -= canceller;

				// after the cancelling thread has terminated, the progress dialog can't be closed
				// by the user anymore, it will only be closed by another thread, once all data from
				// the currently processed file has be imported to the database
				progressController.SetCancelable(false);
			}

			// at this point there will be no more progress reports, so we can set the
			// progressController into indeterminate state, as we don't know how long it will take to
			// import the files - other threads that might want to close the progressController can
			// safely do more updates to the controller's state

			progressController.SetIndeterminate();

			// if no error occurred and files came, notify all interested listeners (e.g. the main view model) that
			// some new measurements are ready to be presented in a PWM
			if (errorMessage == null && downloadedFiles.Any() && NotifyDataFilesDownloaded(downloadedFiles, progressController))
			{
				// don't close the dialog as the processing is not yet finished
				// in this case the processing will close the dialog when the job is done
				return;
			}

			// otherwise close the dialog now to not block the rest of the user interface
			// and at the same time inform the user about a possible error
			await progressController.CloseAsync();
			if (errorMessage != null)
			{
				UserInteractionService.Instance.ShowMessage(errorMessage);
			}
		}

		/// <summary>
		/// Returns false when nobody listens, which tells Download to close the dialog itself.
		/// </summary>
		private bool NotifyDataFilesDownloaded(IEnumerable<string> downloaded, ProgressDialogController progressDialog)
		{
			EventHandler<DataFileDownloadedEventArgs> ev = DataFilesDownloaded;
			if (ev == null)
			{
				return false;
			}
			ev(this, new DataFileDownloadedEventArgs(Device.Name, Device.SerialNumber, downloaded, progressDialog));
			return true;
		}

		private async Task ClearDevice()
		{
			var response = await UserInteractionService.Instance.RequestUserResponse(
				string.Format(Localization.GetValue("stringAboutToClear"), Name),
				UserResponses.Cancel | UserResponses.Ok);
			// Anything except an explicit Cancel is treated as consent to erase the device data.
			if (response != UserResponses.Cancel)
			{
				try
				{
					var clearWasSuccessful = await Task.Run(
						() => Device.ClearData());
					// Only a successful clear changes which data is available, so command states
					// are refreshed only then.
					if (clearWasSuccessful)
					{
						UpdateCommandsAvailability();
					}
				}
				catch
				{
					UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedClearing"));
				}
			}
		}

		private async Task ConfigureDevice()
		{
			// try updating the configuration from the device
			try
			{
				// Configuration is reloaded from the device first so the dialog edits current
				// values; on failure the dialog is not shown.
				await Task.Run(() => Device.Refresh());
			}
			catch
			{
				UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringUnknownError"));
				return;
			}

			// pass over to configuration window
			var vm = new WindowDeviceConfigurationViewModel(Device);
			if (UserInteractionService.Instance.ShowModalDialog(typeof(WindowDeviceConfiguration), vm))
			{
				// device name might be changed by user in config dialog
				this.Name = vm.DeviceName;
			}
		}

		private void Device_BatteryStateChanged(object sender, EventArgs e)
		{
			this.BatteryState = this.Device.BatteryState;
		}

		private void UpdateCommandsAvailability()
		{
			DownloadFromDeviceCommand.RaiseCanExecuteChanged();
			ClearDeviceCommand.RaiseCanExecuteChanged();
			ShowArchiveCommand.RaiseCanExecuteChanged();
		}

		private bool CanShowArchive()
		{
			return this.Device.IsArchiveAvailable;
		}

		private async Task ShowArchive()
		{
			var vm = new WindowDeviceArchiveViewModel(this.Device);
			try
			{
				vm.ReadArchive();
				if (UserInteractionService.Instance.ShowModalDialog(typeof(WindowDeviceArchive), vm))
				{
					// user hit OK
					await this.Download(
						(p, c) => Device.DownloadArchive(
							vm.AvailableFiles
								.Where(f => f.IsChecked)
								.Select(f => f.FullFileName),
							storageFolder,
							p,
							c)).ConfigureAwait(false);
				}
			}
			catch
			{
				UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedDownloading"));
			}
			finally
			{
				// CleanUp runs whether the archive was read, downloaded, cancelled or failed.
				vm.CleanUp();
			}
		}

		private void ChangeDeviceName()
		{
			this.NameToChange = this.Name;
			this.ShowDeviceNameIsVisible = false;
			this.EditDeviceNameIsVisible = true;
		}
		private async Task FinishedChangeDeviceName()
		{
			this.ShowDeviceNameIsVisible = true;
			var previousName = this.Name;
			this.Name = this.NameToChange;
			// The name is copied to the device before saving so the saved configuration contains
			// it; if saving fails, the device and the view get the previous name back.
			this.Device.Name = this.Name;
			bool ret;
			try
			{
				ret = await Task.Run(() => Device.SaveConfiguration());
			}
			catch
			{
				ret = false;
			}
			if (!ret)
			{
				this.Name = this.Device.Name = previousName;
				UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedConfiguringDevice"));
			}
			this.EditDeviceNameIsVisible = false;
		}
		private bool CanClearDevice()
		{
			// Clearing is possible whenever there is current data or an archive to erase.
			return this.CanDownloadFromDevice() || this.CanShowArchive();
		}
		#endregion
	}
}
