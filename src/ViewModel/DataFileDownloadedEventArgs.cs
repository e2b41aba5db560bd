using Cyviria.MostraLog.Model;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// Event arguments for when one device has downloaded data.
	/// </summary>
	internal sealed class DataFileDownloadedEventArgs : EventArgs
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DataFileDownloadedEventArgs"/> class.
		/// </summary>
		/// <param name="deviceName">The name of the device providing the data.</param>
		/// <param name="deviceSerialNumber">The serial number of the device providing the data.</param>
		/// <param name="files">A list of files that have been downloaded from the device.</param>
		/// <param name="progressDialog">
		/// A progressDialog that must be closed as soon as all files have been processed.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// Thrown when any of the arguments except the device name are null references.
		/// </exception>
		public DataFileDownloadedEventArgs(string deviceName, string deviceSerialNumber, IEnumerable<string> files, ProgressDialogController progressDialog)
		{
			// DeviceName is deliberately not checked, so it may be null; the other three arguments
			// are required.
			if (deviceSerialNumber == null)
			{
				throw new ArgumentNullException(nameof(deviceSerialNumber));
			}
			if (files == null)
			{
				throw new ArgumentNullException(nameof(files));
			}
			if (progressDialog == null)
			{
				throw new ArgumentNullException(nameof(progressDialog));
			}
			// Only a reference to files is stored, so a lazy sequence passed in is enumerated
			// later by whoever handles the event.
			this.DeviceName = deviceName;
			this.DeviceSerialNumber = deviceSerialNumber;
			// The receiver of this event owns the dialog and must close it; the raising side
			// returns without closing it.
			this.ProgressDialog = progressDialog;
			this.Files = files;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// A list of files that have been downloaded from the device.
		/// </summary>
		public IEnumerable<string> Files
		{
			get;
			private set;
		}

		/// <summary>
		/// The name of the device providing the data.
		/// </summary>
		public string DeviceName
		{
			get;
			private set;
		}

		/// <summary>
		/// The serial number of the device providing the data.
		/// </summary>
		public string DeviceSerialNumber
		{
			get;
			private set;
		}

		/// <summary>
		/// A progress dialog that must be closed as soon as all files have been processed.
		/// </summary>
		public ProgressDialogController ProgressDialog
		{
			get;
			private set;
		}

		#endregion
	}
}
