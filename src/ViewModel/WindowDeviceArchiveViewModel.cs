/*
 * Backs the device archive dialog. ReadArchive wraps each of the device's archive files in a view
 * model and watches its IsChecked, so DownloadCommand is enabled while at least one file is
 * checked. Download only sets CloseTrigger, and the checked files stay in AvailableFiles. CleanUp
 * detaches the handlers, empties the list and drops the device reference.
 */
using System.Collections.Generic;
using System.Linq;
using Cyviria.MostraLog.Model;
using Prism.Commands;
using Prism.Mvvm;

namespace Cyviria.MostraLog.ViewModel
{
    internal sealed class WindowDeviceArchiveViewModel : BindableBase
    {
        private bool closeTrigger;

        private Device device;

        private readonly List<ArchiveFileViewModel> availableFiles;

        public WindowDeviceArchiveViewModel(Device device)
        {
            this.device = device;
            DeviceName = this.device.Name;

            availableFiles = new List<ArchiveFileViewModel>();

            DownloadCommand = new DelegateCommand(Download, CanDownload);
        }

        public bool CloseTrigger
        {
            get
            {
                return closeTrigger;
            }
            private set
            {
                SetProperty(ref closeTrigger, value);
            }
        }

        public string DeviceName { get; private set; }

        public IEnumerable<ArchiveFileViewModel> AvailableFiles { get { return availableFiles; } }

        public DelegateCommand DownloadCommand { get; private set; }

        /// <summary>
        /// Until this runs, the list is empty and DownloadCommand stays disabled.
        /// </summary>
        public void ReadArchive()
        {
            foreach (var archiveFile in device.ArchiveFiles)
            {
                var fileViewModel = new ArchiveFileViewModel(archiveFile);

                fileViewModel.PropertyChanged += ArchiveFile_PropertyChanged;
                availableFiles.Add(fileViewModel);
            }
        }

        /// <summary>
        /// The device reference is null afterward, so ReadArchive must not be called again.
        /// </summary>
        public void CleanUp()
        {
            foreach (ArchiveFileViewModel item in availableFiles)
            {
                item.PropertyChanged -= ArchiveFile_PropertyChanged;
            }

            availableFiles.Clear();
            device = null;
        }

        private void ArchiveFile_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ArchiveFileViewModel.IsChecked))
            {
                DownloadCommand.RaiseCanExecuteChanged();
            }
        }

        private bool CanDownload()
        {
            return availableFiles.Any(f => f.IsChecked);
        }

        private void Download()
        {
            CloseTrigger = true;
        }

    }
}
