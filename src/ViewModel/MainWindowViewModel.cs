/*
 * Acts as the main window's view model: it reads the saved settings at construction, owns the list
 * of open workspaces and the current one, and exposes Prism commands for the window to bind.
 * Initialize must run once the window is ready. It opens a workspace file passed as the first
 * command-line argument, creates the storage observer over the download folder, and starts a
 * device refresh on the home screen. Changing ActiveMode between the device view and the workspace
 * view triggers either a device refresh or a reload of the storage file list. Downloads reported
 * by the home screen can open a new workspace on their own. Shutdown writes the settings back and
 * disposes the home screen and the storage observer.
 */
using Cyviria.DataLogger.Services;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Cyviria.MostraLog.View;

using log4net;

using MahApps.Metro.Controls.Dialogs;

using Prism.Commands;
using Prism.Mvvm;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Cyviria.MostraLog.ViewModel
{
    /// <summary>
    /// Partly implemented according to MVVM design pattern to be used as window view model.
    /// </summary>
	internal sealed class MainWindowViewModel : BindableBase, IDisposable, IUserNotifier
    {
        #region public members

        /// <summary>
        /// Captures the dispatcher of the creating thread, so the view model has to be constructed
        /// on the UI thread. That dispatcher is handed to every child view model this class
        /// creates.
        /// </summary>
        public MainWindowViewModel()
        {
            uiDispatcher = Dispatcher.CurrentDispatcher;

            downloadTarget = ApplicationSettings.Current.DownloadTarget;
            temperatureUnit = ApplicationSettings.Current.TemperatureUnit;
            // The unit read from settings becomes the baseline that ProcessSettingsViewOpen
            // compares against to decide whether open workspaces need converting.
            lastUsedTemperatureUnit = TemperatureUnit;
            isAbsoluteHumidityModeActive = ApplicationSettings.Current.AbsoluteHumidityMode;
            isDownloadedDataAutoViewActive = ApplicationSettings.Current.DownloadedDataAutoView;
            currentLanguage = ApplicationSettings.Current.LanguageIndex;

            Workspaces = new ObservableCollection<WorkspaceViewModel>();

            // The home screen gets the same download target, and its download event is
            // unsubscribed again in Dispose.
            homeScreen = new HomeViewModel(uiDispatcher, downloadTarget);
            homeScreen.DeviceDataDownloaded += HomeScreen_DataFilesDownloaded;

            // Listens to its own property changes, so that ActiveMode switches are handled in one
            // place, MainWindowViewModel_PropertyChanged.
            PropertyChanged += MainWindowViewModel_PropertyChanged;

            // Command instantiation block
            NewCommand = DelegateCommand.FromAsyncHandler(New);
            OpenCommand = DelegateCommand.FromAsyncHandler(Open);
            // Save is the only command with a CanExecute predicate, and the CurrentWorkspace
            // setter re-evaluates it whenever the current workspace changes.
            SaveCommand = DelegateCommand.FromAsyncHandler(Save, CanSaveWorkspace);

            CopyDataCommand = DelegateCommand.FromAsyncHandler(CopyData);
            // The generic commands get their argument from the view binding: the workspace to
            // close, the window's closing arguments, whether the settings view is open, or a link
            // Uri.
            CloseWorkspaceCommand = DelegateCommand<WorkspaceViewModel>.FromAsyncHandler(CloseWorkspace);
            RequestWindowCloseCommand = DelegateCommand<System.ComponentModel.CancelEventArgs>.FromAsyncHandler(RequestWindowClose);
            ProcessSettingsViewOpenCommand = DelegateCommand<bool>.FromAsyncHandler(ProcessSettingsViewOpen);

            // OpenManual and Shutdown are synchronous, so they use the plain constructor instead
            // of the async wrapper.
            OpenManualCommand = new DelegateCommand<Uri>(OpenManual);
            ContactSupportCommand = DelegateCommand<Uri>.FromAsyncHandler(ContactSupport);

            InitializeCommand = DelegateCommand.FromAsyncHandler(Initialize);
            ShutdownCommand = new DelegateCommand(Shutdown);
        }

        /// <summary>
        /// Gets the <see cref="StorageObserverViewModel"/>.
        /// </summary>
        public StorageObserverViewModel Storage
        {
            get { return storage; }

            // Set only by Initialize and cleared by Dispose. While it is null, the workspace and
            // mode handlers skip file-list updates.
            private set { _ = SetProperty(ref storage, value); }
        }

        /// <summary>
        /// Gets or sets the workspace which is currently active.
        /// </summary>
        public WorkspaceViewModel CurrentWorkspace
        {
            get { return currentWorkspace; }

            set
            {
                // The handler is detached from the previous workspace before the field changes, so
                // file updates of a workspace that is no longer current do not refresh the storage
                // view. The same workspace assigned again keeps its handler.
                if (currentWorkspace != null && currentWorkspace != value)
                    currentWorkspace.FileUpdateEventCallback -= WorkspaceViewModel_OnFileUpdateEvent;

                // Only a real change re-evaluates SaveCommand and starts a file-list refresh.
                // Assigning null leaves no handler attached and disables saving through
                // CanSaveWorkspace.
                if (SetProperty(ref currentWorkspace, value))
                {
                    SaveCommand.RaiseCanExecuteChanged();

                    if (currentWorkspace != null)
                    {
                        currentWorkspace.FileUpdateEventCallback += WorkspaceViewModel_OnFileUpdateEvent;

                        // The task is discarded because a property setter cannot await it, so the
                        // storage view updates after the setter has returned.
                        if (Storage != null)
                            _ = Storage.UpdateFileListAsync(currentWorkspace);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose sets it to null before disposing the old instance, so bindings see the property
        /// cleared first.
        /// </summary>
        public HomeViewModel HomeScreen
        {
            get { return homeScreen; }

            private set { _ = SetProperty(ref homeScreen, value); }
        }

        /// <summary>
        /// Gets a collection of opened workspaces.
        /// </summary>
        public ObservableCollection<WorkspaceViewModel> Workspaces { get; private set; }

        /// <summary>
        /// Changing the unit here only updates the binding. Open workspaces are converted later by
        /// ProcessSettingsViewOpen, when the settings view closes.
        /// </summary>
        public TemperatureUnit TemperatureUnit
        {
            get { return temperatureUnit; }
            set { _ = SetProperty(ref temperatureUnit, value); }
        }

        public bool IsAbsoluteHumidityModeActive
        {
            get { return isAbsoluteHumidityModeActive; }
            set
            {
                // The unit text changes first, so the chart's humidity axis has the new unit
                // before the new mode refits it.
                if (isAbsoluteHumidityModeActive != value)
                {
                    // SetProperty is not used here because HumidityUnitsText must be raised as
                    // well, in the order below.
                    isAbsoluteHumidityModeActive = value;
                    OnPropertyChanged(nameof(HumidityUnitsText));
                    OnPropertyChanged(nameof(IsAbsoluteHumidityModeActive));
                }
            }
        }

        /// <summary>
        /// When true, each finished device download opens a new workspace holding the downloaded
        /// files. When false, only a message is shown; see HomeScreen_DataFilesDownloaded.
        /// </summary>
        public bool IsDownloadedDataAutoViewActive
        {
            get { return isDownloadedDataAutoViewActive; }
            set { _ = SetProperty(ref isDownloadedDataAutoViewActive, value); }
        }

        /// <summary>
        /// Gets a formatted UoM representation for humidity regarding the current settings.
        /// </summary>
        public string HumidityUnitsText { get { return IsAbsoluteHumidityModeActive ? "g/m\u00B3" : "%"; } }

        /// <summary>
        /// Gets the name of this product.
        /// </summary>
        public string ProductName
        {
            get
            {
                // Reads the version resource of this assembly's file on every get; nothing is
                // cached. ProductCompany and ProductCopyright do the same.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(MainWindowViewModel).Assembly.Location);
                return fileVersionInfo.ProductName;
            }
        }

        /// <summary>
        /// Gets the version of this product.
        /// </summary>
        public string ProductVersion { get { return typeof(MainWindowViewModel).Assembly.GetName().Version.ToString(); } }

        /// <summary>
        /// Gets the company of this product.
        /// </summary>
        public string ProductCompany
        {
            get
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(MainWindowViewModel).Assembly.Location);
                return fileVersionInfo.CompanyName;
            }
        }

        /// <summary>
        /// Gets the copyright of this product.
        /// </summary>
        public string ProductCopyright
        {
            get
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(MainWindowViewModel).Assembly.Location);
                return fileVersionInfo.LegalCopyright;
            }
        }

        /// <summary>
        /// Gets the support address of this product.
        /// </summary>
        public string ProductSupport { get { return ProductSupportUri; } }

        /// <summary>
        /// Path to product manual
        /// </summary>
        public string ProductManual
        {
            get
            {
                // CodeBase is a URI. It becomes a local path by taking the URI path and unescaping
                // it, so %20 turns back into a space, before the directory is taken.
                string codebase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codebase);
                string localPath = Uri.UnescapeDataString(uri.Path);
                // The file name includes the two-letter code of the current language. With
                // English, the result is the Manuals folder beside the assembly plus
                // MostraLog.en.pdf.
                return Path.Combine(Path.GetDirectoryName(localPath), ProductManualFolder, ProductManualFileName + "." + Localization.CurrentLanguage.TwoLetterISOLanguageName + ProductManualFileExtension);
            }
            // The setter ignores the value and only raises PropertyChanged, so any assignment
            // makes bindings read the path again for the new language.
            private set { OnPropertyChanged(nameof(ProductManual)); }
        }

        public IReadOnlyList<CultureInfo> AvailableLanguages { get { return Localization.AvailableLanguages; } }

        public int CurrentLanguage
        {
            get { return currentLanguage; }
            set
            {
                // Only a changed index is passed to Localization.SelectLanguage and triggers the
                // manual path refresh. Shutdown stores the index in the settings.
                if (SetProperty(ref currentLanguage, value))
                {
                    Localization.SelectLanguage(value);
                    // The empty string is discarded by the setter; the assignment only raises the
                    // change notification for ProductManual.
                    ProductManual = string.Empty;
                }
            }
        }

        /// <summary>
        /// Notify sets it to true. The setter is public, so the view can set it back to false.
        /// </summary>
        public bool IsNotifyToastVisible
        {
            get { return isNotifyToastVisible; }
            set { _ = SetProperty(ref isNotifyToastVisible, value); }
        }

        public string ToastNotification
        {
            get { return toastNotification; }

            // Changed only through Notify.
            private set { _ = SetProperty(ref toastNotification, value); }
        }

        public bool CloseTrigger
        {
            get { return closeTrigger; }

            // RequestWindowClose sets it to true after the user agrees to discard changes. Nothing
            // in this class resets it, so it acts as a one-way signal for the view to close the
            // window.
            private set { _ = SetProperty(ref closeTrigger, value); }
        }

        public int ActiveMode
        {
            get { return activeMode; }
            // 0 shows the devices and 1 the workspace, matching ActiveModeDevices and
            // ActiveModeWorkspace. Other values are stored but trigger nothing in
            // MainWindowViewModel_PropertyChanged.
            set { _ = SetProperty(ref activeMode, value); }
        }

        public DelegateCommand NewCommand { get; private set; }

        public DelegateCommand OpenCommand { get; private set; }

        public DelegateCommand SaveCommand { get; private set; }

        public DelegateCommand CopyDataCommand { get; private set; }

        public DelegateCommand<WorkspaceViewModel> CloseWorkspaceCommand { get; private set; }

        public DelegateCommand<System.ComponentModel.CancelEventArgs> RequestWindowCloseCommand { get; private set; }

        public DelegateCommand InitializeCommand { get; private set; }

        public DelegateCommand ShutdownCommand { get; private set; }

        public DelegateCommand<bool> ProcessSettingsViewOpenCommand { get; private set; }

        public DelegateCommand<Uri> OpenManualCommand { get; private set; }

        public DelegateCommand<Uri> ContactSupportCommand { get; private set; }

        public void Dispose()
        {
            // Each property is cleared before its instance is detached and disposed. A second call
            // finds both properties null and does nothing.
            if (HomeScreen != null)
            {
                HomeViewModel viewModel = HomeScreen;
                HomeScreen = null;
                viewModel.DeviceDataDownloaded -= HomeScreen_DataFilesDownloaded;
                viewModel.Dispose();
            }

            if (Storage != null)
            {
                StorageObserverViewModel storage = Storage;
                Storage = null;
                storage.Dispose();
            }
        }

        public void Notify(string notification)
        {
            // Implements IUserNotifier. The text is set before the visibility, so the toast is
            // already filled when it appears.
            ToastNotification = notification;
            IsNotifyToastVisible = true;
        }

        #endregion public members

        #region private members

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string ProductManualFolder = "Manuals";
        private const string ProductSampleDataFolder = "SampleData";
        private const string ProductManualFileName = "MostraLog";
        private const string ProductManualFileExtension = ".pdf";
        private const string ProductLogArchiveFileName = "MostraLog.log";
        private const string ProductSupportUri = @"mailto:support@mail.example";
        /// <summary>
        /// Values used for ActiveMode.
        /// </summary>
        private const int ActiveModeDevices = 0;
        private const int ActiveModeWorkspace = 1;

        /// <summary>
        /// Dispatcher of the thread that constructed the view model, passed on to the workspace,
        /// home and storage view models.
        /// </summary>
        private readonly Dispatcher uiDispatcher;

        /// <summary>
        /// Fixed at construction from the settings. It is used by the home screen, the storage
        /// observer, the sample data copy and the support archive.
        /// </summary>
        private readonly string downloadTarget = string.Empty;

        private TemperatureUnit temperatureUnit;

        private bool isAbsoluteHumidityModeActive = false;
        private int currentLanguage = 0;
        private bool closeTrigger = false;
        private bool isNotifyToastVisible;
        private int activeMode = ActiveModeDevices;

        private string toastNotification;
        private WorkspaceViewModel currentWorkspace;
        private StorageObserverViewModel storage;
        /// <summary>
        /// Unit in effect the last time the settings view opened or closed, compared with
        /// TemperatureUnit to detect a change.
        /// </summary>
        private TemperatureUnit lastUsedTemperatureUnit;
        private HomeViewModel homeScreen;
        /// <summary>
        /// Defaults to true, but the constructor overwrites it from the settings.
        /// </summary>
        private bool isDownloadedDataAutoViewActive = true;

        /// <summary>
        /// Copies each file in the SampleData folder beside the entry executable into a SampleData
        /// folder under the download target.
        /// </summary>
        private async Task CopyData()
        {
            // The dialog opens before any file work, so it covers the whole copy.
            ProgressDialogController progressController = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringCopyingFiles"), Localization.GetValue("stringWait"), false, true);

            // get the directory of the executable
            string strLaunchDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // sample data folder beside the executable and its copy in the download target
            string sourcePath = Path.Combine(strLaunchDirectory, ProductSampleDataFolder);
            string destinationPath = Path.Combine(downloadTarget, ProductSampleDataFolder);
            // Created before the source is checked, so it exists even when nothing gets copied.
            if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);

            if (Directory.Exists(sourcePath))
            {
                // get all files from the source path
                string[] filesInSource = Directory.GetFiles(sourcePath);

                // A failure stops the loop at that file, and files copied before it stay in place.
                // The error is logged and reported with a generic message.
                try
                {
                    foreach (string sourceFile in filesInSource)
                    {
                        string fileName = Path.GetFileName(sourceFile);
                        string destinationFile = Path.Combine(destinationPath, fileName);

                        // Passing true overwrites a file of the same name that is already in the
                        // destination.
                        File.Copy(sourceFile, destinationFile, true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to copy the sample data!", ex);
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringUnknownError"));
                }
                // The progress dialog is closed on both paths, so it never stays open after a
                // missing source folder or a failed copy.
                await progressController.CloseAsync().ConfigureAwait(false);
            }
            else
            {
                // Only written to the console; the user sees no message for a missing source
                // folder.
                Console.WriteLine("Source path does not exist!");
                await progressController.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates a new workspace and makes it the current one.
        /// </summary>
        private async Task New()
        {
            // Resets the static AnalyzeView.Initializing flag, which OpenProject sets to true
            // before loading a file.
            AnalyzeView.Initializing = false;

            // The new workspace starts in the current temperature unit.
            Workspace workspace = new Workspace(TemperatureUnit);
            WorkspaceViewModel wvm = await WorkspaceViewModel.Create(workspace, uiDispatcher);
            Workspaces.Add(wvm);
            // Assigning it last attaches the file-update handler and refreshes the storage view
            // for this workspace.
            CurrentWorkspace = wvm;
        }

        /// <summary>
        /// Lets the user select a workspace file and opens it.
        /// </summary>
        private async Task Open()
        {
            // The returned path goes straight to OpenProject, which rejects an empty path or a
            // wrong extension, so the dialog result needs no check here.
            string result = UserInteractionService.Instance.ShowOpenFileDialog(Localization.GetValue("stringSelectFile"), Localization.GetValue("stringWorkspaceFile") + Workspace.FileExtensionFilter);
            _ = await OpenProject(result);
        }

        /// <summary>
        /// Opens the given workspace file.
        /// </summary>
        /// <param name="filename">Path of the workspace file.</param>
        /// <returns>True if the file was a workspace file that was not already open.</returns>
        private async Task<bool> OpenProject(string filename)
        {
            // The flag is set before any check, so it stays true even when the file is rejected.
            AnalyzeView.Initializing = true;

            // The extension test is case-sensitive, so a file whose extension differs from
            // Workspace.FileExtension only in letter case is refused.
            if (!string.IsNullOrEmpty(filename) && Path.GetExtension(filename) == Workspace.FileExtension)
            {
                // Duplicate detection compares SourceFile with the given path as exact strings.
                if (Workspaces.Any(w => w.SourceFile == filename))
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringWorkspaceAlreadyOpen"));
                    return false;
                }

                ProgressDialogController progressController = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringOpening"), Localization.GetValue("stringWait"), false, true);

                // Workspace.LoadFromFileAsync
                Workspace workspace = await Workspace.LoadFromFileAsync(filename, TemperatureUnit);

                // A null workspace means loading failed. The method still returns true then, so
                // the result only tells that the path was accepted as a workspace file.
                if (workspace != null)
                {
                    WorkspaceViewModel wvm = await WorkspaceViewModel.Create(workspace, uiDispatcher);
                    Workspaces.Add(wvm);
                    CurrentWorkspace = wvm;
                }
                else
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedWorkspaceLoading"));
                }
                // After this await the method may continue off the UI thread, but nothing after it
                // touches view-model state.
                await progressController.CloseAsync().ConfigureAwait(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Backs SaveCommand's CanExecute.
        /// </summary>
        private bool CanSaveWorkspace() => CurrentWorkspace != null;

        /// <summary>
        /// Stores the current axis ranges in the workspace settings and saves the current workspace.
        /// </summary>
        private async Task Save()
        {
            // SaveCommand is disabled while no workspace is current, so this only guards against a
            // direct call.
            if (CurrentWorkspace == null)
                throw new InvalidOperationException("Unexpected missing Workspace");

            // The ranges come from static AnalyzeView properties, so the saved values are those
            // AnalyzeView holds at the moment of saving. Both temperature units and both humidity
            // modes are saved.
            CurrentWorkspace.Settings.HumidityRelMinAxisValue = AnalyzeView.MinimumRelativeHumidity;
            CurrentWorkspace.Settings.HumidityRelMaxAxisValue = AnalyzeView.MaximumRelativeHumidity;
            CurrentWorkspace.Settings.HumidityAbsMinAxisValue = AnalyzeView.MinimumAbsoluteHumidity;
            CurrentWorkspace.Settings.HumidityAbsMaxAxisValue = AnalyzeView.MaximumAbsoluteHumidity;
            CurrentWorkspace.Settings.TemperatureMinAxisValueCel = AnalyzeView.MinimumTemperatureCelsius;
            CurrentWorkspace.Settings.TemperatureMaxAxisValueCel = AnalyzeView.MaximumTemperatureCelsius;
            CurrentWorkspace.Settings.TemperatureMinAxisValueFah = AnalyzeView.MinimumTemperatureFahrenheit;
            CurrentWorkspace.Settings.TemperatureMaxAxisValueFah = AnalyzeView.MaximumTemperatureFahrenheit;
            CurrentWorkspace.Settings.DateMinAxisValue = AnalyzeView.MinimumDate;
            CurrentWorkspace.Settings.DateMaxAxisValue = AnalyzeView.MaximumDate;

            await CurrentWorkspace.SaveAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Closes the given workspace, asking for confirmation if it has unsaved changes.
        /// </summary>
        /// <param name="workspace">The workspace to close.</param>
        private async Task CloseWorkspace(WorkspaceViewModel workspace)
        {
            // A workspace without unsaved changes is removed at once; a dirty one is removed only
            // if the user confirms.
            if (workspace.IsDirty)
            {
                _ = await CloseWorkspaceWithConfirmation(workspace).ConfigureAwait(false);
            }
            else
            {
                _ = Workspaces.Remove(workspace);
            }
        }

        /// <summary>
        /// Handles a request to close the window while workspaces have unsaved changes.
        /// </summary>
        /// <param name="e">Arguments of the closing request.</param>
        private async Task RequestWindowClose(System.ComponentModel.CancelEventArgs e)
        {
            // Only the first dirty workspace leads to a question. The close is cancelled up front.
            // If the user agrees, every workspace is dropped, other dirty ones included, and
            // CloseTrigger tells the view to close again.
            foreach (WorkspaceViewModel workspace in Workspaces)
            {
                if (!workspace.IsDirty)
                    continue;

                // Set before the first await, so it is in place when the synchronous part of the
                // handler returns to the closing window.
                e.Cancel = true;
                bool closeAll = await CloseWorkspaceWithConfirmation(workspace);

                if (closeAll)
                {
                    Workspaces.Clear();
                    // closeAll is true only when the user chose Ok, which has already removed that
                    // workspace.
                    CloseTrigger = true;
                }

                break;
            }
        }

        /// <summary>
        /// Runs once at startup, in this order: a workspace from the command line, then the storage
        /// observer, then the home screen and a device refresh.
        /// </summary>
        private async Task Initialize()
        {
            // Element 0 is the program path, so the file to open is the next element.
            string[] arguments = Environment.GetCommandLineArgs();

            if (arguments != null && arguments.Length > 1)
            {
                bool opened = await OpenProject(arguments[1]);
                // opened is true for any accepted workspace path, even if loading then failed.
                if (opened)
                {
                    ActiveMode = ActiveModeWorkspace;
                }
            }

            // If the download folder cannot be created, no storage observer exists, and the other
            // handlers skip storage updates.
            if (EnsureDownloadTarget())
            {
                Storage = new StorageObserverViewModel(downloadTarget, uiDispatcher);

                try
                {
                    // The folder structure is read on a thread-pool thread. Because of
                    // ConfigureAwait(false), the lines after it may run off the UI thread.
                    await Task.Run(() => Storage.ReadFolderStructure()).ConfigureAwait(false);
                    await Storage.UpdateFileListAsync(CurrentWorkspace);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to read the download folder!", ex);
                    UserInteractionService.Instance.ShowMessage(string.Format(Localization.GetValue("stringInvalidDownloadFolder"), downloadTarget));
                }
            }
            else
            {
                var message = string.Format(Localization.GetValue("stringInvalidDownloadFolder"), downloadTarget);
                Logger.Error(message);
                UserInteractionService.Instance.ShowMessage(message);
            }

            // Runs whether or not the download folder is usable.
            await HomeScreen.Initialize().ConfigureAwait(false);

            // The refresh starts only when its command allows it, with true as its parameter.
            if (HomeScreen != null && HomeScreen.RefreshAvailableDevicesCommand.CanExecute(true))
            {
                await HomeScreen.RefreshAvailableDevicesCommand.Execute(true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true when the folder exists or could be created. Any exception during creation,
        /// such as from an invalid path or missing rights, yields false.
        /// </summary>
        private bool EnsureDownloadTarget()
        {
            if (!Directory.Exists(downloadTarget))
            {
                try
                {
                    return Directory.CreateDirectory(downloadTarget) != null;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the four user choices into the settings and saves them, then disposes the child
        /// view models.
        /// </summary>
        private void Shutdown()
        {
            ApplicationSettings.Current.AbsoluteHumidityMode = IsAbsoluteHumidityModeActive;
            ApplicationSettings.Current.DownloadedDataAutoView = IsDownloadedDataAutoViewActive;
            ApplicationSettings.Current.TemperatureUnit = TemperatureUnit;
            ApplicationSettings.Current.LanguageIndex = CurrentLanguage;
            ApplicationSettings.Current.Save();

            Dispose();
        }

        private async Task ProcessSettingsViewOpen(bool isOpen)
        {
            // Called with true when the settings view opens and false when it closes. For example,
            // opening with Celsius records Celsius; switching to Fahrenheit and closing converts
            // each workspace once and records Fahrenheit.
            if (isOpen || Workspaces.Count == 0 || TemperatureUnit == lastUsedTemperatureUnit)
            {
                lastUsedTemperatureUnit = TemperatureUnit;
                return;
            }

            lastUsedTemperatureUnit = TemperatureUnit;

            ProgressDialogController progressController = null;

            if (Workspaces.Count != 0)
            {
                progressController = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringUpdatingUnits"), Localization.GetValue("stringWait"), false, true);
            }

            foreach (WorkspaceViewModel workspace in Workspaces)
            {
                // Workspaces are converted one after another, each awaited before the next.
                await workspace.ConvertToUnitsAsync(TemperatureUnit);
            }

            if (progressController != null)
            {
                await progressController.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hands the Uri to Process.Start. A null Uri is ignored, and a start failure is logged and
        /// shown instead of thrown.
        /// </summary>
        private void OpenManual(Uri uri)
        {
            if (uri == null)
            {
                return;
            }

            try
            {
                _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open manual!", ex);
                // For a file Uri the message shows the original path, so the user can find the
                // file. Other links show the exception message instead.
                if (uri.IsFile)
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedExecuteLinkFile") + "\n" + uri.OriginalString);
                }
                else
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedExecuteLink") + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Zips the log folder's .xlog files into a time-stamped archive in the download target and
        /// sends it to the given address as a mail attachment. If any step fails, the Uri itself is
        /// started instead, without the archive.
        /// </summary>
        private async Task ContactSupport(Uri uri)
        {
            if (uri == null)
            {
                return;
            }

            try
            {
                string logFolder = Path.GetDirectoryName(EntryPoint.GetLogFileName());
                // At 14:05:09 the name is the date in yyyyMMdd form followed by
                // _140509_MostraLog.log.
                string filename = Path.Combine(downloadTarget, $"{DateTime.Now:yyyyMMdd_HHmmss}_{ProductLogArchiveFileName}");

                // The boolean result is ignored; a failure surfaces as an exception and leads to
                // the catch.
                _ = await ZipFiles(filename, logFolder, "*.xlog");

                Win32Mapi.SimpleMapi smapi = new Win32Mapi.SimpleMapi();

                // The recipient address is the Uri's absolute form.
                _ = smapi.AddRecipient(Localization.GetValue("stringSupport"), uri.AbsoluteUri, false);
                _ = smapi.Attach(filename);

                _ = smapi.Send(subject: Localization.GetValue("stringSupportRequestSubject"), body: Localization.GetValue("stringSupportRequestBody"), useOutlook: true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to contact support!", ex);
                _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
            }
        }

        /// <summary>
        /// Removes the workspace and returns true only for Ok. Cancel or any other response leaves
        /// the list unchanged.
        /// </summary>
        private async Task<bool> CloseWorkspaceWithConfirmation(WorkspaceViewModel workspace)
        {
            UserResponses userResponse = await UserInteractionService.Instance.RequestUserResponse(Localization.GetValue("stringCloseConfirmation"), UserResponses.Ok | UserResponses.Cancel);
            if (userResponse == UserResponses.Ok)
            {
                _ = Workspaces.Remove(workspace);
                return true;
            }
            return false;
        }

        private async Task<bool> ZipFiles(string filename, string folder, string fileFilter)
        {
            // An existing archive of that name is deleted first, because Create mode needs a new
            // file. Only files directly in the folder that match the pattern are added, under
            // their bare names, and the result is always true; errors throw.
            return await Task.Run(() =>
            {
                if (File.Exists(filename))
                    File.Delete(filename);

                using (ZipArchive archive = ZipFile.Open(filename, ZipArchiveMode.Create))
                {
                    string[] files = Directory.GetFiles(folder, fileFilter);

                    foreach (string file in files)
                    {
                        _ = archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                return true;
            });
        }

        private async void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to ActiveMode. Switching to devices refreshes the device list. Switching
            // to the workspace view rereads the download folder and the file list synchronously on
            // the calling thread.
            if (e.PropertyName == nameof(ActiveMode) && ActiveMode == ActiveModeDevices)
            {
                if (HomeScreen != null && HomeScreen.RefreshAvailableDevicesCommand.CanExecute(true))
                {
                    await HomeScreen.RefreshAvailableDevicesCommand.Execute(true).ConfigureAwait(false);
                }
            }
            else if (e.PropertyName == nameof(ActiveMode) && ActiveMode == ActiveModeWorkspace && Storage != null)
            {
                Storage.ReadFolderStructure();
                Storage.UpdateFileList(CurrentWorkspace);
            }
        }

        private async void HomeScreen_DataFilesDownloaded(object sender, DataFileDownloadedEventArgs e)
        {
            // With auto view on, a new workspace named after the device receives the downloaded
            // files and the window switches to the workspace view. Otherwise a completion message
            // is shown.
            if (IsDownloadedDataAutoViewActive)
            {
                // New makes the created workspace current, so CurrentWorkspace below refers to it.
                await New();

                CurrentWorkspace.Name = e.DeviceName;
                await CurrentWorkspace.AddFilesAndSwitchToGraphView(e.Files.Select(f => new DataFileViewModel(f)));

                // Setting the mode also rereads the storage through the property-changed handler.
                ActiveMode = ActiveModeWorkspace;
            }
            else
            {
                UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringDownloadComplete"));
            }

            // The download's progress dialog comes with the event arguments and is closed in both
            // cases, after the workspace work is done.
            await e.ProgressDialog.CloseAsync().ConfigureAwait(false);
        }

        private void WorkspaceViewModel_OnFileUpdateEvent(object sender, EventArgs e)
        {
            // Only the CurrentWorkspace setter subscribes this handler. A sender that is not a
            // WorkspaceViewModel reaches UpdateFileList as null.
            var workspace = sender as WorkspaceViewModel;
            if (Storage != null)
                Storage.UpdateFileList(workspace);
        }

        #endregion private members
    }
}
