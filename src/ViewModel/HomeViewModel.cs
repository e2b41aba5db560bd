using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// The view model class for the 'Home' panel.
	/// </summary>
	/// <seealso cref="Prism.Mvvm.BindableBase" />
	/// <seealso cref="System.IDisposable" />
	internal sealed class HomeViewModel : BindableBase, IDisposable
	{
		#region Private Fields

		private readonly Dispatcher uiDispatcher;

		private readonly string downloadTarget;

		private bool isDeviceConnecting;

		private bool isSearchingForDevices;

		private UsbManager usbManager;

		#endregion

		#region Constructor

		public HomeViewModel(Dispatcher uiDispatcher, string downloadTarget)
		{
			this.uiDispatcher = uiDispatcher;
			this.downloadTarget = downloadTarget;

			usbManager = new UsbManager();
			usbManager.Devices.CollectionChanged += Devices_CollectionChanged;
			usbManager.IsBusyChanged += UsbManager_IsBusyChanged;

			ConnectedDevices = new ObservableCollection<DeviceViewModel>();
			ConnectedDevices.CollectionChanged += ConnectedDevices_CollectionChanged;

			RefreshAvailableDevicesCommand = DelegateCommand<object>.FromAsyncHandler(RefreshAvailableDevices, CanRefreshAvailableDevices);
			ImportDataCommand = DelegateCommand.FromAsyncHandler(ImportData);
			StandardConfigurationCommand = DelegateCommand.FromAsyncHandler(ManageStandardConfiguration);
		}

		#endregion

		#region Events

		public event EventHandler<DataFileDownloadedEventArgs> DeviceDataDownloaded;

		#endregion

		#region Public Properties

		public bool IsDeviceConnecting
		{
			get { return isDeviceConnecting; }
			private set
			{
				if (SetProperty(ref isDeviceConnecting, value))
				{
					RefreshAvailableDevicesCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public ObservableCollection<DeviceViewModel> ConnectedDevices
		{
			get;
			private set;
		}

		public DelegateCommand ImportDataCommand
		{
			get;
			private set;
		}

		public DelegateCommand<object> RefreshAvailableDevicesCommand
		{
			get;
			private set;
		}

		public DelegateCommand StandardConfigurationCommand
		{
			get;
			private set;
		}

		#endregion

		#region Public Methods

		public async Task Initialize()
		{
			// Startup runs on a worker thread so device enumeration does not block the UI.
			await Task.Run(new Action(usbManager.Startup)).ConfigureAwait(false);
		}

		#endregion

		#region Dispose Pattern Implementation

		public void Dispose()
		{
			// The manager is nulled after disposal so repeated Dispose calls do nothing.
			if (usbManager != null)
			{
				usbManager.Dispose();
				usbManager = null;
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Download events from each device view model are forwarded while it is in the list and
		/// unhooked when it leaves, so removed devices stop raising them.
		/// </summary>
		private void ConnectedDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (DeviceViewModel item in e.OldItems)
				{
					item.DataFilesDownloaded -= Device_DataFilesDownloaded;
				}
			}

			if (e.NewItems != null)
			{
				foreach (DeviceViewModel item in e.NewItems)
				{
					item.DataFilesDownloaded += Device_DataFilesDownloaded;
				}
			}
		}

		private void Device_DataFilesDownloaded(object sender, DataFileDownloadedEventArgs e)
		{
			// simply redirect the event
			DeviceDataDownloaded?.Invoke(this, e);
		}

		private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// The manager raises changes on its own thread; the update is queued to the UI
			// dispatcher because ConnectedDevices is bound to the view.
			uiDispatcher.BeginInvoke(
				new NotifyCollectionChangedEventHandler(UpdateConnectedDevices), DispatcherPriority.DataBind, sender, e);
		}

		private void UpdateConnectedDevices(object sender, NotifyCollectionChangedEventArgs e)
		{
			try
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
					case NotifyCollectionChangedAction.Remove:
					case NotifyCollectionChangedAction.Replace:
						if (e.OldItems != null)
						{
							// remove all view models for these old models
							RemoveDevices(e.OldItems);
						}
						if (e.NewItems != null)
						{
							// add new view models for the new models
							foreach (Device item in e.NewItems)
							{
								ConnectedDevices.Add(new DeviceViewModel(item, downloadTarget));
								// A true result from SaveClock leads to a message telling the user
								// the device clock was synchronised.
								if (item.SaveClock())
								{
									UserInteractionService.Instance.ShowMessage(
										String.Format(
											Localization.GetValue("stringSyncDeviceClock"),
											item.Name,
											item.SerialNumber));
								}
							}
						}
						break;

					case NotifyCollectionChangedAction.Reset:
						RemoveDevices();
						break;

					case NotifyCollectionChangedAction.Move:
						// -> not implemented as the UsbManager does never issue this kind of event
						break;
				}
			}
			catch
			{
				UserInteractionService.Instance.ShowMessage(
					Localization.GetValue("stringUnknownError"));
			}
		}

		private void RemoveDevices(IList modelsToRemove = null)
		{
			// Walks backwards so RemoveAt does not shift the indexes still to be visited; a null
			// list removes every device.
			for (int index = ConnectedDevices.Count - 1; index >= 0; --index)
			{
				if (modelsToRemove == null || modelsToRemove.Contains(ConnectedDevices[index].Device))
				{
					var deviceToRemove = ConnectedDevices[index];
					ConnectedDevices.RemoveAt(index);
					// Detach runs after removal so the collection handler unhooks events while
					// Device is still set.
					deviceToRemove.Detach();
				}
			}
		}

		private void UsbManager_IsBusyChanged(object sender, EventArgs e)
		{
			IsDeviceConnecting = usbManager.IsBusy;
		}

		private async Task RefreshAvailableDevices(object onlyWhenNoDevices)
		{
			// check if we already have devices in the list
			if (onlyWhenNoDevices is bool && (bool)onlyWhenNoDevices && ConnectedDevices.Any())
			{
				// in this case there are devices in the list and we have delayed the refresh task
				// until the list is updated by notifications from the UsbManager
				return;
			}

			isSearchingForDevices = true;
			RefreshAvailableDevicesCommand.RaiseCanExecuteChanged();
			try
			{
				await Task.Run(() => usbManager.RefreshDevices());
			}
			catch
			{
				UserInteractionService.Instance.ShowMessage(
					Localization.GetValue("stringUnknownError"));
			}
			// Resets the flag after both success and failure so the command is enabled again.
			isSearchingForDevices = false;
			RefreshAvailableDevicesCommand.RaiseCanExecuteChanged();
		}

		private async Task ImportData()
		{
			var fileNames = UserInteractionService.Instance.ShowOpenFilesDialog(
				Localization.GetValue("stringSelectFilesToImport"),
				Localization.GetValue("stringMostraLogFiles") + "|*" + MostraLogDataSet.DataFileExtension);
			if (fileNames != null)
			{
				// show a progress dialog that prevents closing while importing
				var progressController = await UserInteractionService.Instance.ShowProgressDialog(
					Localization.GetValue("stringImporting"),
					Localization.GetValue("stringWait"),
					isCancelable: false,
					isIndeterminate: true);

				// now create delegates for the worker function to report progress and check user request to cancel
				var cancelled = false;
				// The dialog is created non-cancelable, so this handler only matters if cancel is
				// enabled elsewhere.
				var canceller = new EventHandler((s, e) => cancelled = true);
				progressController.Canceled += canceller;
				try
				{
					await Task.Run(
						() =>
						{
							MostraLogDataSet.DownloadFiles(
								fileNames,
								downloadTarget,
								p => progressController.SetProgress(p),
								() => cancelled);
						});
					UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringDownloadComplete"));
				}
				catch
				{
					UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedDownloading"));
				}
				finally
				{
					progressController.Canceled -= canceller;
				}
				await progressController.CloseAsync().ConfigureAwait(false);
			}
		}

		private async Task ManageStandardConfiguration()
		{
			var cfg = ApplicationSettings.Current.StandardConfiguration;
			var vm = new WindowStandardConfigurationViewModel(cfg);

			if (UserInteractionService.Instance.ShowModalDialog(typeof(View.WindowDeviceConfiguration), vm))
			{
				// user hit "OK" on the standard configuration page
				if (ConnectedDevices.Count > 0)
				{
					// but when there already are some devices connected, write the new config to their memory
					// as configuring the devices might take some time, show a progress dialog while working
					var progressController = await UserInteractionService.Instance.ShowProgressDialog(
						Localization.GetValue("stringConfiguringDevices"),
						Localization.GetValue("stringWait"),
						isCancelable: false,
						isIndeterminate: true);

					// create a local copy of the connected devices as view models affecting single devices
					// might be removed by the worker thread also changing the devices
					var currentDevices = ConnectedDevices.ToList();

					await Task.Run(() =>
					{
						try
						{
							// The first failing device stops the loop, so later devices keep their
							// old configuration.
							foreach (var device in currentDevices)
							{
								device.Device.SaveConfiguration(cfg);
							}
						}
						catch
						{
							UserInteractionService.Instance.ShowMessage(
								Localization.GetValue("stringFailedConfiguringDevice"));
						}
					});

					// always close the dialog at the end
					await progressController.CloseAsync().ConfigureAwait(false);
				}
			}
		}

		private bool CanRefreshAvailableDevices(object onlyWhenNoDevices)
		{
			// Refreshing is blocked both during a manual search and while the manager reports it
			// is busy connecting.
			return !isSearchingForDevices && !isDeviceConnecting;
		}

		#endregion
	}
}
