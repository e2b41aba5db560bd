/*
 * Keeps a view-model tree of device folders and their data files in step with a storage directory.
 * ReadFolderStructure fills the tree from disk and then turns on a FileSystemWatcher, whose
 * create, delete and rename events add or remove entries. Those events arrive off the UI thread,
 * so changes to collections that are already displayed go through the UI dispatcher.
 * UpdateFileList marks files that a workspace already holds as not selectable, and AddFilesCommand
 * sends the checked files to that workspace. Dispose stops the watcher and detaches it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Cyviria.MostraLog.Model;
using Prism.Commands;
using Prism.Mvvm;

namespace Cyviria.MostraLog.ViewModel
{
    internal sealed class StorageObserverViewModel : BindableBase, IDisposable
    {
        private readonly ObservableCollection<DeviceFolderViewModel> folders;
        private readonly object syncObject = new object();
        private readonly string storageFolder;
        private readonly Dispatcher uiDispatcher;
        private FileSystemWatcher storageWatcher;

        public StorageObserverViewModel(string path, Dispatcher uiDispatcher)
        {
            storageFolder = path;
            this.uiDispatcher = uiDispatcher;

            // The watcher reports only file and directory name changes, in every subdirectory. Its
            // events stay off until ReadFolderStructure has loaded the current state.
            storageWatcher = new FileSystemWatcher(path) {IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName};
            storageWatcher.Created += StorageWatcher_Created;
            storageWatcher.Deleted += StorageWatcher_Deleted;
            storageWatcher.Renamed += StorageWatcher_Renamed;

            folders = new ObservableCollection<DeviceFolderViewModel>();
            folders.CollectionChanged += Folders_CollectionChanged;
            // Bindings see only this read-only wrapper; the inner collection is changed only
            // inside this class.
            Folders = new ReadOnlyObservableCollection<DeviceFolderViewModel>(folders);

            // FromAsyncHandler lets the command await AddFiles. The canExecute predicate ignores
            // its workspace argument.
            AddFilesCommand = DelegateCommand<WorkspaceViewModel>.FromAsyncHandler(f => AddFiles(f), f => CanAddFiles(f));
        }

        public ReadOnlyObservableCollection<DeviceFolderViewModel> Folders { get; private set; }

        public DelegateCommand<WorkspaceViewModel> AddFilesCommand { get; private set; }

        public void Dispose()
        {
            if (storageWatcher != null)
            {
                // Raising is switched off before the handlers are detached and the watcher is
                // disposed. storageWatcher is null afterward, so a second Dispose does nothing.
                storageWatcher.EnableRaisingEvents = false;

                storageWatcher.Created -= StorageWatcher_Created;
                storageWatcher.Deleted -= StorageWatcher_Deleted;
                storageWatcher.Renamed -= StorageWatcher_Renamed;
                storageWatcher.Dispose();
                storageWatcher = null;
            }
        }

        /// <summary>
        /// Rebuilds the tree on the calling thread and sends only the collection changes to the UI
        /// dispatcher. Only the immediate subdirectories of the storage folder become device
        /// folders, and only their top-level files with the data file extension are listed. A
        /// folder with no such file is left out.
        /// </summary>
        public void ReadFolderStructure()
        {
            this.uiDispatcher.Invoke( () => folders.Clear());
            foreach (string directory in Directory.GetDirectories(storageFolder))
            {
                var folder = new DeviceFolderViewModel(directory);
                foreach (string file in Directory.GetFiles(directory))
                {
                    // CompareTo is case-sensitive, so a file whose extension differs only in case
                    // is not listed.
                    if (Path.GetExtension(file).CompareTo(MostraLogDataSet.DataFileExtension) == 0)
                    {
                        var fileViewModel = new DataFileViewModel(file);
                        folder.Files.Add(fileViewModel);
                    }
                }

                if (folder.Files.Count > 0)
                {
                    this.uiDispatcher.Invoke(() => folders.Add(folder));
                }
            }
            // The watcher is enabled only after the first scan, so its events update a tree that
            // is already filled.
            storageWatcher.EnableRaisingEvents = true;
        }

        public async Task UpdateFileListAsync(WorkspaceViewModel workspace)
        {
            await Task.Run(() => UpdateFileList(workspace)).ConfigureAwait(false);
        }

        /// <summary>
        /// For each folder, files whose path is already in the workspace are unchecked and made
        /// unselectable, and all other files are made selectable again. A folder becomes
        /// unselectable when every one of its files is in the workspace; an empty folder counts
        /// too, since 0 equals 0. Example: a folder with 3 files, 2 of them in the workspace, stays
        /// selectable for the third. A null workspace changes nothing.
        /// </summary>
        public void UpdateFileList(WorkspaceViewModel workspace)
        {
            if (workspace == null)
            {
                return;
            }

            for (int folderIndex = 0; folderIndex < Folders.Count; folderIndex++)
            {
                DeviceFolderViewModel folder = Folders[folderIndex];
                uint filesInWorkspaceCount = 0;
                for (int fileIndex = 0; fileIndex < folder.Files.Count; fileIndex++)
                {
                    // find all files in this directory, that are already converted in the current workspace
                    if (workspace.Files.Any(f => f.FullPath == folder.Files[fileIndex].FullPath))
                    {
                        folder.Files[fileIndex].IsChecked = false;
                        folder.Files[fileIndex].IsSelectable = false;
                        filesInWorkspaceCount++;
                    }
                    else
                    {
                        folder.Files[fileIndex].IsSelectable = true;
                    }
                }

                if (filesInWorkspaceCount == folder.Files.Count)
                {
                    // no files availble: deselect folder
                    folder.IsSelectable = false;
                }
                else
                {
                    folder.IsSelectable = true;
                }
            }

        }

        /// <summary>
        /// Handles a created or renamed path. Directories fail File.Exists and are ignored, so a
        /// device folder appears only once a file shows up in it. The file must sit directly inside
        /// a subfolder of the storage folder: &lt;storage&gt;\Dev1\a is taken, while
        /// &lt;storage&gt;\Dev1\Sub\a and &lt;storage&gt;\a are not.
        /// </summary>
        private void AddFile(string fullPath)
        {
            if (!File.Exists(fullPath))
            {
                return;
            }

            string folder = Path.GetDirectoryName(fullPath);
            if (Path.GetDirectoryName(folder) != storageFolder)
            {
                return;
            }
            // A missing folder view model is created before the extension check, so a folder can
            // be listed with no files in it.
            var vm = folders.FirstOrDefault(f => f.FullPath == folder);
            if (vm == null)
            {
                vm = new DeviceFolderViewModel(folder);
                this.uiDispatcher.Invoke(() => folders.Add(vm));
            }

            if (Path.GetExtension(fullPath).CompareTo(MostraLogDataSet.DataFileExtension) == 0)
            {
                var fileViewModel = new DataFileViewModel(fullPath);
                // Added synchronously, like the folder above, so a delete that follows finds it.
                this.uiDispatcher.Invoke(() => vm.Files.Add(fileViewModel));
            }
        }

        /// <summary>
        /// A path whose parent is the storage folder is taken to be a device folder, and that
        /// folder's entry is removed. Any other path is treated as a file and removed from its
        /// parent folder's list. Each search stops at its first match, and a path that is not found
        /// changes nothing.
        /// </summary>
        private void DeleteFileOrFolder(string fullPath)
        {
            string folder = Path.GetDirectoryName(fullPath);
            if (folder == storageFolder)
            {
                // delete folder
                for (int index = folders.Count - 1; index >= 0; --index)
                {
                    if (folders[index].FullPath == fullPath)
                    {
                        // The lambda captures index. Invoke runs it synchronously before the
                        // return, so it still removes the matched entry.
                        this.uiDispatcher.Invoke(() => folders.RemoveAt(index));
                        return;
                    }
                }
                return;
            }

            var vm = folders.FirstOrDefault(f => f.FullPath == folder);
            if (vm != null)
            {
                for (int index = vm.Files.Count - 1; index >= 0; --index)
                {
                    if (vm.Files[index].FullPath == fullPath)
                    {
                        this.uiDispatcher.Invoke(() => vm.Files.RemoveAt(index));
                        return;
                    }
                }
            }
        }

        private void StorageWatcher_Created(object sender, FileSystemEventArgs e)
        {
            AddFile(e.FullPath);
        }

        /// <summary>
        /// A rename is handled as the removal of the old path plus the addition of the new one. The
        /// new name therefore still goes through AddFile's existence, depth and extension checks.
        /// </summary>
        private void StorageWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            DeleteFileOrFolder(e.OldFullPath);
            AddFile(e.FullPath);
        }

        private void StorageWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            DeleteFileOrFolder(e.FullPath);
        }

        /// <summary>
        /// Shows a progress dialog, hands every checked file across all folders to the workspace,
        /// and then unchecks those files. The dialog is closed in finally, so it also closes when
        /// adding throws, though in that case the files stay checked.
        /// </summary>
        private async Task AddFiles(WorkspaceViewModel workspace)
        {
            var progress = await Services.UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringLoadingFiles"), Localization.GetValue("stringWait"), false, true);
            try
            {
                // ToList takes a snapshot, so the unchecking below works on exactly the files that
                // were sent.
                var files = Folders.SelectMany(f => f.Files).Where(f => f.IsChecked).ToList();
                await workspace.AddFilesAndSwitchToGraphView(files);

                foreach (DataFileViewModel file in files)
                {
                    file.IsChecked = false;
                }
            }
            finally
            {
                await progress.CloseAsync();
            }
        }

        private bool CanAddFiles(WorkspaceViewModel workspace)
        {
            // The command is enabled when any folder's IsChecked is not false.
            return Folders.Any(f => f.IsChecked != false);
        }

        /// <summary>
        /// Attaches handlers to folders as they are added and detaches them as they are removed.
        /// Changes to a listed folder's check state or file list then refresh AddFilesCommand.
        /// </summary>
        private void Folders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DeviceFolderViewModel folder in e.OldItems)
                {
                    folder.PropertyChanged -= FolderItem_PropertyChanged;
                    folder.Files.CollectionChanged -= FolderFiles_CollectionChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (DeviceFolderViewModel folder in e.NewItems)
                {
                    folder.PropertyChanged += FolderItem_PropertyChanged;
                    folder.Files.CollectionChanged += FolderFiles_CollectionChanged;
                }
            }

            AddFilesCommand.RaiseCanExecuteChanged();
        }

        private void FolderFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AddFilesCommand.RaiseCanExecuteChanged();
        }

        private void FolderItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Of a folder's properties, only IsChecked affects CanAddFiles.
            if (e.PropertyName == nameof(DeviceFolderViewModel.IsChecked))
            {
                AddFilesCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
