/*
 * Serves as the view model for one workspace: it mirrors the workspace's data files and builds the
 * chart data and the grouped table from their records. Records are pulled from the workspace's
 * data sets, made unique per timestamp and sorted, then split into up to three device slots plus
 * imported external records. PrepareChartData turns those lists into a ChartDataContainer and then
 * has CreateTableView filter them against the axis ranges kept as static values on AnalyzeView.
 * Adding, importing or removing files, changing chart settings and changing a device selection all
 * end in PrepareChartData, and a request counter lets only the newest of overlapping rebuilds
 * publish. Instances come from the static Create, which fills default axis bounds first and runs
 * the first rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using Arction.Wpf.SemibindableCharting;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Cyviria.MostraLog.View;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using Xceed.Wpf.DataGrid;

namespace Cyviria.MostraLog.ViewModel
{
    /// <summary>
    /// The constructor is private, so Create is the way to get an instance; BindableBase supplies
    /// SetProperty, which raises PropertyChanged only when the new value differs from the stored
    /// one.
    /// </summary>
    internal sealed class WorkspaceViewModel : BindableBase
    {
        #region Private fields

        /// <summary>
        /// Values for ActiveMode. Only the table value makes the setter do extra work; Create and
        /// the file-adding paths switch to the graph value.
        /// </summary>
        private const int ActiveModeSourceSelection = 0;
        private const int ActiveModeGraph = 1;
        private const int ActiveModeTable = 2;

        /// <summary>
        /// Owns the data sets and the settings; every record list and most flags here are derived
        /// from it and read back from it on each rebuild.
        /// </summary>
        private readonly Workspace workspace;
        /// <summary>
        /// Holds one entry per loaded or imported file. It changes only through the add, import and
        /// remove paths and is exposed to bindings read-only through Files.
        /// </summary>
        private readonly ObservableCollection<DataFileViewModel> workspaceFiles;
        private readonly Dispatcher uiDispatcher;

        /// <summary>
        /// Axis bounds read from the chart in ChartSettings, rounded, and handed to the
        /// configuration dialog; after the dialog they are set again from the clamped AnalyzeView
        /// values.
        /// </summary>
        private double temperatureMinimum;
        private double temperatureMaximum;
        private double humidityMinimum;
        private double humidityMaximum;

        /// <summary>
        /// Rebuilt by PrepareChartData and BeforeCreateTable. CreateTableView later replaces the
        /// three selection lists with filtered copies, so after a table build they hold only
        /// records inside the AnalyzeView ranges, and ConvertToUnitsAsync builds its chart from
        /// those lists.
        /// </summary>
        private List<DataRecord> sortedMostraLogRecords;
        private List<DataRecord> sortedExternalRecords;
        private List<DataRecord> sortedMostraLogRecordsSelectionOne;
        private List<DataRecord> sortedMostraLogRecordsSelectionTwo;
        private List<DataRecord> sortedMostraLogRecordsSelectionThree;

        /// <summary>
        /// Counts the started chart rebuilds, so that only the latest one shows its result.
        /// </summary>
        private int chartDataRequests;

        #endregion

        #region Constructors

        /// <summary>
        /// Derives Name from the workspace file, creates one file entry per data set, wires the
        /// four commands and the two change subscriptions, and then fills the device list.
        /// </summary>
        private WorkspaceViewModel(Workspace workspace, Dispatcher uiDispatcher)
        {
            this.workspace = workspace;
            this.uiDispatcher = uiDispatcher;

            // A source file named run1 with any extension gives the Name run1; with no source file
            // the localized unnamed text is used until SaveAsync succeeds.
            if (!String.IsNullOrEmpty(workspace.SourceFile))
            {
                this.name = System.IO.Path.GetFileNameWithoutExtension(workspace.SourceFile);
            }
            else
            {
                this.name = Localization.GetValue("stringUnnamed");
            }

            // Entries are built from each data set's SourceFile, so two data sets from the same
            // file give two entries here.
            workspaceFiles = new ObservableCollection<DataFileViewModel>(workspace.DataSets.Select(d => new DataFileViewModel(d.SourceFile)));
            Files = new ReadOnlyObservableCollection<DataFileViewModel>(workspaceFiles);

            // FromAsyncHandler wraps the async handlers so the bound controls can start them; the
            // chart-taking commands receive the chart control as their parameter.
            ImportExternalFilesCommand = DelegateCommand.FromAsyncHandler(ImportExternalFiles);
            PrintCommand = DelegateCommand<LightningChartUltimate>.FromAsyncHandler(Print);
            ChartSettingsCommand = DelegateCommand<LightningChartUltimate>.FromAsyncHandler(ChartSettings);
            RemoveFileCommand = DelegateCommand<DataFileViewModel>.FromAsyncHandler(RemoveFile);

            // Subscribe to all properties which affect the chart outputs
            this.workspace.OnSettingsChanged += OnChartSettingsChanged;

            // Listening to its own notifications lets any change of a device selection start a
            // chart rebuild in WorkspaceViewModel_PropertyChanged.
            PropertyChanged += WorkspaceViewModel_PropertyChanged;

            // Runs after the subscriptions; with fewer than two devices in the loaded data it also
            // switches the additional and third series flags off.
            InitializeDeviceSerialNumbers();
        }

        #endregion

        #region Public events

        /// <summary>
        /// Raised with BeginInvoke after a file was added or removed successfully, so handlers run
        /// asynchronously and the raising method does not wait for them.
        /// </summary>
        public event EventHandler<EventArgs> FileUpdateEventCallback;

        #endregion

        #region Public properties

        /// <summary>
        /// Passed straight through from the workspace; this class raises no change notification for
        /// it.
        /// </summary>
        public bool IsDirty
        {
            get { return this.workspace.IsDirty; }
        }

        private int activeMode = 0;
        /// <summary>
        /// Setting the table value starts BeforeCreateTable before SetProperty runs, so the table
        /// is rebuilt even when the mode was already the table. BeforeCreateTable is async void, so
        /// the setter returns before the table is ready.
        /// </summary>
        public int ActiveMode
        {
            get => activeMode;
            set
            {
                if (value == ActiveModeTable)
                {
                    this.BeforeCreateTable();
                }

                SetProperty(ref activeMode, value);
            }
        }

        private string name;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        private string selectedDeviceSerialNumber;
        /// <summary>
        /// Maps the raw selection to one of three slots by its position in DeviceSerialNumbers.
        /// Example with the list ["A x", "B y", "C z"]: "A x" reads the first slot, "B y" the
        /// additional slot, and "C z" or any unlisted value the third slot. With an empty list or a
        /// null selection the raw field is returned.
        /// </summary>
        public string SelectedDeviceSerialNumber
        {
            get
            {
                // Index 1 is read only when the list has a second entry.
                if (this.DeviceSerialNumbers.Count > 0 && selectedDeviceSerialNumber != null)
                {
                    if (this.DeviceSerialNumbers[0] == selectedDeviceSerialNumber)
                    {
                        return selectedDeviceSerialNumberFirst;
                    }
                    else if (this.DeviceSerialNumbers.Count > 1 && this.DeviceSerialNumbers[1] == selectedDeviceSerialNumber)
                    {
                        return selectedDeviceSerialNumberAdditional;
                    }
                    else
                    {
                        return selectedDeviceSerialNumberThird;
                    }

                }
                else
                {
                    return selectedDeviceSerialNumber;
                }
            }
            // Stores the raw value, copies it into the matching slot and sets the Show flags so
            // exactly one slot is shown. The other slots keep their last values, so choosing "A x"
            // and then "B y" leaves the first slot at "A x", and the next rebuild charts both
            // devices.
            set
            {
                // This and the slot SetProperty below both notify under the
                // SelectedDeviceSerialNumber name, so one changed selection can start two rebuilds
                // through WorkspaceViewModel_PropertyChanged.
                SetProperty(ref selectedDeviceSerialNumber, value);

                // The same guarded index 1 access as in the getter applies here.
                if (DeviceSerialNumbers.Count > 0 && selectedDeviceSerialNumber != null)
                {
                    if (this.DeviceSerialNumbers[0] == selectedDeviceSerialNumber)
                    {
                        // The explicit name makes bindings re-read SelectedDeviceSerialNumber,
                        // whose getter now returns this slot.
                        SetProperty(ref selectedDeviceSerialNumberFirst, value, nameof(this.SelectedDeviceSerialNumber));
                        ShowFirstData = true;
                        ShowAdditionalData = false;
                        ShowThirdData = false;
                    }
                    else if (this.DeviceSerialNumbers.Count > 1 && this.DeviceSerialNumbers[1] == selectedDeviceSerialNumber)
                    {
                        SetProperty(ref selectedDeviceSerialNumberAdditional, value, nameof(this.SelectedDeviceSerialNumber));
                        ShowFirstData = false;
                        ShowAdditionalData = true;
                        ShowThirdData = false;

                    }
                    else
                    {
                        SetProperty(ref selectedDeviceSerialNumberThird, value, nameof(this.SelectedDeviceSerialNumber));
                        ShowFirstData = false;
                        ShowAdditionalData = false;
                        ShowThirdData = true;
                    }

                }
                else
                {
                    // The raw field was already set above, so this SetProperty finds the value
                    // unchanged and raises nothing.
                    SetProperty(ref selectedDeviceSerialNumber, value);
                }
            }
        }

        private string selectedDeviceSerialNumberFirst;
        /// <summary>
        /// Setting a slot directly notifies under its own name, which
        /// WorkspaceViewModel_PropertyChanged also reacts to by starting a rebuild.
        /// </summary>
        public string SelectedDeviceSerialNumberFirst
        {
            get => selectedDeviceSerialNumberFirst;
            set => SetProperty(ref selectedDeviceSerialNumberFirst, value);
        }
        private string selectedDeviceSerialNumberAdditional;
        public string SelectedDeviceSerialNumberAdditional
        {
            get => selectedDeviceSerialNumberAdditional;
            set => SetProperty(ref selectedDeviceSerialNumberAdditional, value);
        }
        private string selectedDeviceSerialNumberThird;
        public string SelectedDeviceSerialNumberThird
        {
            get => selectedDeviceSerialNumberThird;
            set => SetProperty(ref selectedDeviceSerialNumberThird, value);
        }

        /// <summary>
        /// Each entry is a device serial number and a device name joined by one space;
        /// PrepareChartData and BeforeCreateTable match the slot strings against data sets in that
        /// same format.
        /// </summary>
        private List<string> deviceSerialNumbers = new List<string>();
        public List<string> DeviceSerialNumbers
        {
            get => deviceSerialNumbers;
            set => SetProperty(ref deviceSerialNumbers, value);
        }

        /// <summary>
        /// Read-only view over workspaceFiles, so bindings see adds and removes but cannot change
        /// the list.
        /// </summary>
        public ReadOnlyObservableCollection<DataFileViewModel> Files { get; private set; }

        private ChartDataContainer chartData;
        /// <summary>
        /// Set only by PrepareChartData, and only by its newest request, and by
        /// ConvertToUnitsAsync.
        /// </summary>
        public ChartDataContainer ChartData
        {
            get { return this.chartData; }
            private set { SetProperty(ref this.chartData, value); }
        }

        /// <summary>
        /// The setter writes through to the workspace and always notifies, which lets
        /// OnChartSettingsChanged force bindings to re-read by assigning null and then the original
        /// object.
        /// </summary>
        public WorkspaceSettings Settings
        {
            get { return workspace.Settings; }
            set
            {
                workspace.Settings = value;
                OnPropertyChanged(nameof(this.Settings));
            }
        }

        private DataGridCollectionView tableData;
        /// <summary>
        /// Replaced as a whole by CreateTableView; ConvertToUnitsAsync assigns null and then the
        /// same view to refresh it.
        /// </summary>
        public DataGridCollectionView TableData
        {
            get { return this.tableData; }
            private set { SetProperty(ref this.tableData, value); }
        }

        /// <summary>
        /// Visibility flags for the first device's series. The internal temperature and humidity
        /// series start on; the external ones are driven by PrepareChartData.
        /// </summary>
        private bool isTemperatureIntActive = true;

        public bool IsTemperatureIntActive
        {
            get => this.isTemperatureIntActive;
            set => this.SetProperty(ref this.isTemperatureIntActive, value);
        }

        /// <summary>
        /// PrepareChartData overwrites this with IsTemperatureExtAvailable on every rebuild, so a
        /// value the user chose lasts only until the next rebuild; IsHumidityExtActive behaves the
        /// same way.
        /// </summary>
        private bool isTemperatureExtActive = false;

        public bool IsTemperatureExtActive
        {
            get => this.isTemperatureExtActive;
            set => this.SetProperty(ref this.isTemperatureExtActive, value);
        }

        private bool isHumidityIntActive = true;

        public bool IsHumidityIntActive
        {
            get => this.isHumidityIntActive;
            set => this.SetProperty(ref this.isHumidityIntActive, value);
        }

        private bool isHumidityExtActive = false;

        public bool IsHumidityExtActive
        {
            get => this.isHumidityExtActive;
            set => this.SetProperty(ref this.isHumidityExtActive, value);
        }

        private bool isDewPointIntActive = false;

        public bool IsDewPointIntActive
        {
            get => this.isDewPointIntActive;
            set => this.SetProperty(ref this.isDewPointIntActive, value);
        }

        private bool isDewPointExtActive = false;

        public bool IsDewPointExtActive
        {
            get => this.isDewPointExtActive;
            set => this.SetProperty(ref this.isDewPointExtActive, value);
        }

        /// <summary>
        /// Flags for the additional device's series; InitializeDeviceSerialNumbers switches the
        /// whole group off when fewer than two devices are loaded.
        /// </summary>
        private bool isTemperatureIntAdditionalActive = false;

        public bool IsTemperatureIntAdditionalActive
        {
            get => this.isTemperatureIntAdditionalActive;
            set => this.SetProperty(ref this.isTemperatureIntAdditionalActive, value);
        }

        private bool isTemperatureExtAdditionalActive = false;

        public bool IsTemperatureExtAdditionalActive
        {
            get => this.isTemperatureExtAdditionalActive;
            set => this.SetProperty(ref this.isTemperatureExtAdditionalActive, value);
        }

        private bool isHumidityIntAdditionalActive = false;

        public bool IsHumidityIntAdditionalActive
        {
            get => this.isHumidityIntAdditionalActive;
            set => this.SetProperty(ref this.isHumidityIntAdditionalActive, value);
        }

        private bool isHumidityExtAdditionalActive = false;

        public bool IsHumidityExtAdditionalActive
        {
            get => this.isHumidityExtAdditionalActive;
            set => this.SetProperty(ref this.isHumidityExtAdditionalActive, value);
        }

        private bool isDewPointIntAdditionalActive = false;

        public bool IsDewPointIntAdditionalActive
        {
            get => this.isDewPointIntAdditionalActive;
            set => this.SetProperty(ref this.isDewPointIntAdditionalActive, value);
        }

        private bool isDewPointExtAdditionalActive = false;

        public bool IsDewPointExtAdditionalActive
        {
            get => this.isDewPointExtAdditionalActive;
            set => this.SetProperty(ref this.isDewPointExtAdditionalActive, value);
        }
        /// <summary>
        /// Flags for the third device's series; InitializeDeviceSerialNumbers switches them off
        /// when fewer than three devices are loaded.
        /// </summary>
        private bool isTemperatureIntThirdActive = false;

        public bool IsTemperatureIntThirdActive
        {
            get => this.isTemperatureIntThirdActive;
            set => this.SetProperty(ref this.isTemperatureIntThirdActive, value);
        }

        private bool isTemperatureExtThirdActive = false;

        public bool IsTemperatureExtThirdActive
        {
            get => this.isTemperatureExtThirdActive;
            set => this.SetProperty(ref this.isTemperatureExtThirdActive, value);
        }

        private bool isHumidityIntThirdActive = false;

        public bool IsHumidityIntThirdActive
        {
            get => this.isHumidityIntThirdActive;
            set => this.SetProperty(ref this.isHumidityIntThirdActive, value);
        }

        private bool isHumidityExtThirdActive = false;

        public bool IsHumidityExtThirdActive
        {
            get => this.isHumidityExtThirdActive;
            set => this.SetProperty(ref this.isHumidityExtThirdActive, value);
        }

        private bool isDewPointIntThirdActive = false;

        public bool IsDewPointIntThirdActive
        {
            get => this.isDewPointIntThirdActive;
            set => this.SetProperty(ref this.isDewPointIntThirdActive, value);
        }

        private bool isDewPointExtThirdActive = false;

        public bool IsDewPointExtThirdActive
        {
            get => this.isDewPointExtThirdActive;
            set => this.SetProperty(ref this.isDewPointExtThirdActive, value);
        }

        /// <summary>
        /// Both imported-data flags are set to IsImportedDataAvailable on every rebuild.
        /// </summary>
        private bool isTemperatureImpActive = false;

        public bool IsTemperatureImpActive
        {
            get => this.isTemperatureImpActive;
            set => this.SetProperty(ref this.isTemperatureImpActive, value);
        }

        private bool isHumidityImpActive = false;

        public bool IsHumidityImpActive
        {
            get => this.isHumidityImpActive;
            set => this.SetProperty(ref this.isHumidityImpActive, value);
        }

        /// <summary>
        /// Availability flags come from the lengths of the ChartData series after each rebuild; a
        /// null ChartData makes them false.
        /// </summary>
        private bool isTemperatureExtAvailable = false;
        public bool IsTemperatureExtAvailable
        {
            get => this.isTemperatureExtAvailable;
            private set => this.SetProperty(ref this.isTemperatureExtAvailable, value);
        }

        private bool isHumidityExtAvailable = false;
        public bool IsHumidityExtAvailable
        {
            get => this.isHumidityExtAvailable;
            private set => this.SetProperty(ref this.isHumidityExtAvailable, value);
        }

        private bool isDewPointExtAvailable = false;
        public bool IsDewPointExtAvailable
        {
            get => this.isDewPointExtAvailable;
            private set => this.SetProperty(ref this.isDewPointExtAvailable, value);
        }

        private bool isImportedDataAvailable = false;
        public bool IsImportedDataAvailable
        {
            get => this.isImportedDataAvailable;
            private set => this.SetProperty(ref this.isImportedDataAvailable, value);
        }

        /// <summary>
        /// After the selection setter matches a slot, exactly one of these three flags is true.
        /// </summary>
        private bool showFirstData = true;
        public bool ShowFirstData
        {
            get => this.showFirstData;
            private set => this.SetProperty(ref this.showFirstData, value);
        }
        private bool showAdditionalData = false;
        public bool ShowAdditionalData
        {
            get => this.showAdditionalData;
            private set => this.SetProperty(ref this.showAdditionalData, value);
        }
        private bool showThirdData = false;
        public bool ShowThirdData
        {
            get => this.showThirdData;
            private set => this.SetProperty(ref this.showThirdData, value);
        }

        /// <summary>
        /// Alarm threshold flags; the first device's two start on, and the additional and third
        /// pairs are cleared along with their device groups in InitializeDeviceSerialNumbers.
        /// </summary>
        private bool isTempAlarmThresholdActive = true;

        public bool IsTempAlarmThresholdActive
        {
            get => this.isTempAlarmThresholdActive;
            set => this.SetProperty(ref this.isTempAlarmThresholdActive, value);
        }

        private bool isHumAlarmThresholdActive = true;

        public bool IsHumAlarmThresholdActive
        {
            get => this.isHumAlarmThresholdActive;
            set => this.SetProperty(ref this.isHumAlarmThresholdActive, value);
        }

        private bool isTempAlarmThresholdAdditionalActive = false;

        public bool IsTempAlarmThresholdAdditionalActive
        {
            get => this.isTempAlarmThresholdAdditionalActive;
            set => this.SetProperty(ref this.isTempAlarmThresholdAdditionalActive, value);
        }

        private bool isHumAlarmThresholdAdditionalActive = false;

        public bool IsHumAlarmThresholdAdditionalActive
        {
            get => this.isHumAlarmThresholdAdditionalActive;
            set => this.SetProperty(ref this.isHumAlarmThresholdAdditionalActive, value);
        }

        private bool isTempAlarmThresholdThirdActive = false;

        public bool IsTempAlarmThresholdThirdActive
        {
            get => this.isTempAlarmThresholdThirdActive;
            set => this.SetProperty(ref this.isTempAlarmThresholdThirdActive, value);
        }

        private bool isHumAlarmThresholdThirdActive = false;

        public bool IsHumAlarmThresholdThirdActive
        {
            get => this.isHumAlarmThresholdThirdActive;
            set => this.SetProperty(ref this.isHumAlarmThresholdThirdActive, value);
        }

        /// <summary>
        /// When this is null, SaveAsync asks the user for a file name instead of saving in place.
        /// </summary>
        public string SourceFile
        {
            get { return this.workspace.SourceFile; }
        }

        #endregion

        #region Public commands

        public DelegateCommand ImportExternalFilesCommand { get; private set; }

        public DelegateCommand<LightningChartUltimate> PrintCommand { get; private set; }

        public DelegateCommand<LightningChartUltimate> ChartSettingsCommand { get; private set; }

        public DelegateCommand<DataFileViewModel> RemoveFileCommand { get; private set; }

        #endregion

        #region Public static methods

        /// <summary>
        /// A stored axis bound of exactly 0.0 counts as unset and gets a default, so a saved bound
        /// of exactly 0 is replaced. The minimum humidity bounds take no default and are copied as
        /// stored. The AnalyzeView values are static, so the last workspace created sets the ranges
        /// for all of them.
        /// </summary>
        public static async Task<WorkspaceViewModel> Create(Workspace workspace, Dispatcher uiDispatcher)
        {
            AnalyzeView.MinimumRelativeHumidity = workspace.Settings.HumidityRelMinAxisValue;

            // A relative or absolute humidity maximum of 0.0 becomes 100.0 before it is copied to
            // AnalyzeView.
            if (workspace.Settings.HumidityRelMaxAxisValue == 0.0)
            {
                workspace.Settings.HumidityRelMaxAxisValue = 100.0;
            }
            AnalyzeView.MaximumRelativeHumidity = workspace.Settings.HumidityRelMaxAxisValue;

            AnalyzeView.MinimumAbsoluteHumidity = workspace.Settings.HumidityAbsMinAxisValue;

            if (workspace.Settings.HumidityAbsMaxAxisValue == 0.0)
            {
                workspace.Settings.HumidityAbsMaxAxisValue = 100.0;
            }
            AnalyzeView.MaximumAbsoluteHumidity = workspace.Settings.HumidityAbsMaxAxisValue;

            // The Celsius defaults of -20 and 80 and the Fahrenheit defaults of -4 and 176
            // describe the same range: -20 °C is -4 °F and 80 °C is 176 °F.
            if (workspace.Settings.TemperatureMinAxisValueCel == 0.0)
            {
                workspace.Settings.TemperatureMinAxisValueCel = -20.0;
            }
            AnalyzeView.MinimumTemperatureCelsius = workspace.Settings.TemperatureMinAxisValueCel;

            if (workspace.Settings.TemperatureMaxAxisValueCel == 0.0)
            {
                workspace.Settings.TemperatureMaxAxisValueCel = 80.0;
            }
            AnalyzeView.MaximumTemperatureCelsius = workspace.Settings.TemperatureMaxAxisValueCel;

            if (workspace.Settings.TemperatureMinAxisValueFah == 0.0)
            {
                workspace.Settings.TemperatureMinAxisValueFah = -4.0;
            }
            AnalyzeView.MinimumTemperatureFahrenheit = workspace.Settings.TemperatureMinAxisValueFah;

            if (workspace.Settings.TemperatureMaxAxisValueFah == 0.0)
            {
                workspace.Settings.TemperatureMaxAxisValueFah = 176.0;
            }
            AnalyzeView.MaximumTemperatureFahrenheit = workspace.Settings.TemperatureMaxAxisValueFah;

            var result = new WorkspaceViewModel(workspace, uiDispatcher);
            // Only the graph mode is set here, never the table mode, so BeforeCreateTable does not
            // run during creation; a workspace without data sets stays on source selection.
            if (workspace.DataSets.Count > 0)
            {
                result.ActiveMode = ActiveModeGraph;
            }

            // Prepare the chart data container in advance
            await result.PrepareChartData().ConfigureAwait(false);

            // The returned view model already holds chart data unless a selection change started a
            // newer rebuild while this one ran.
            return result;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Uses the known source file, otherwise asks for one; an empty or null answer from the
        /// dialog skips saving. The Name changes only after a successful save, and a failed save
        /// shows a message.
        /// </summary>
        public async Task SaveAsync()
        {
            var fileName = this.workspace.SourceFile ?? UserInteractionService.Instance.ShowSaveFileDialog(Localization.GetValue("stringSelectSaveFile"), Localization.GetValue("stringWorkspaceFile") + Workspace.FileExtensionFilter);
            if (!string.IsNullOrEmpty(fileName))
            {
                var success = await this.workspace.SaveAsync(fileName).ConfigureAwait(false);
                if (success)
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(fileName);
                }
                else
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedWorkspaceSaving"));
                }
            }
        }

        /// <summary>
        /// Loads the files that are not present yet, rebuilds, notifies listeners, reports
        /// duplicates, switches to the graph and refreshes the device list. Example: three files
        /// picked, one already loaded, gives two loads and then the already-added message because 3
        /// differs from 2. Except compares by full path and returns distinct items, so picking one
        /// file twice also counts as a duplicate.
        /// </summary>
        public async Task AddFilesAndSwitchToGraphView(IEnumerable<DataFileViewModel> files)
        {
            var filesToLoad = files.ToList();

            // Add only new files which have not been added before
            var newFiles = filesToLoad.Except(this.workspaceFiles, DataFileViewModel.FullPathEqualityCompare).ToList();

            // Load
            var success = await this.workspace.LoadDataFilesAsync(newFiles.Select(f => f.FullPath));
            // With no new files the load still runs on an empty sequence; if it reports failure,
            // the failure message is skipped because the count is zero and the method goes on to
            // the duplicate check.
            if (success)
            {
                // Add new files to UI
                foreach (var file in newFiles)
                {
                    // The UI list is extended only after the workspace loaded the files, so Files
                    // never shows a file whose data failed to load.
                    this.workspaceFiles.Add(file);
                }

                // Update chart data
                await this.PrepareChartData().ConfigureAwait(false);

                // Notify others that data files have probably changed
                if (this.FileUpdateEventCallback != null)
                {
                    // The rebuild above has finished by now, so listeners that are told about the
                    // change see the new chart data.
                    this.FileUpdateEventCallback.BeginInvoke(this, EventArgs.Empty, null, null);
                }
            }
            else if (newFiles.Count > 0)
            {
                UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedFileLoading"));
                // On a failed load the mode and the device list stay as they were.
                return;
            }

            // Inform the user in case some of the selected files were already added
            if (filesToLoad.Count != newFiles.Count)
            {
                UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFilesAlreadyAdded"));
            }

            // Show a time vs value graph of the file data
            ActiveMode = ActiveModeGraph;

            // The device list is rebuilt after the chart; existing slot selections are kept, not
            // cleared.
            InitializeDeviceSerialNumbers();
        }

        /// <summary>
        /// Converts on a thread-pool thread, refreshes the table binding and rebuilds the chart
        /// from the stored lists. This path takes no request number from chartDataRequests, so it
        /// publishes even when a PrepareChartData call is in flight, and a later PrepareChartData
        /// can replace its result.
        /// </summary>
        public async Task ConvertToUnitsAsync(TemperatureUnit temperatureUnit)
        {
            await Task.Run(() => this.ConvertToUnits(temperatureUnit)).ConfigureAwait(false);

            // Refresh the table view; this resets the original order of the columns
            var tmp = TableData;
            // SetProperty ignores an equal value, so assigning the same view directly would raise
            // nothing; passing through null makes the grid drop and re-read it.
            TableData = null;
            TableData = tmp;

            // The final flag is the one PrepareChartData passes, so a saved date range is kept.
            ChartData = await ChartDataContainer.FromDataRecords(sortedMostraLogRecordsSelectionOne, sortedMostraLogRecordsSelectionTwo, sortedMostraLogRecordsSelectionThree, sortedExternalRecords, workspace.DataSets, !workspace.Settings.DateRangeIsSet).ConfigureAwait(false);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Keeps the data sets of type T, drops repeated timestamps within each set using the
        /// timestamp comparer, then sorts the combined list. Example: set A at 10:00, 10:00, 10:05
        /// and set B at 10:00 give 10:00 (A), 10:00 (B), 10:05; duplicates across sets remain, and
        /// the stable OrderBy keeps A's record before B's.
        /// </summary>
        private static List<DataRecord> GetUniqueSortedRecords<T>(IEnumerable<DataSet> dataSets) where T : DataSet
        {
            var records = new List<DataRecord>();

            // First select the collection of records per dataset and make the records unique (distinct)
            foreach (var dataSet in dataSets.OfType<T>())
            {
                records.AddRange(dataSet.Records.Distinct(DataRecord.TimestampEqualityCompare));
            }

            // Join all datasets and ensure that they are ordered by timestamp
            return records.OrderBy(r => r.Timestamp).ToList();
        }

        /// <summary>
        /// Skips a file whose path equals an existing entry exactly as a string. The UI entry is
        /// added before the data set, and unlike the loading path it raises no
        /// FileUpdateEventCallback and leaves the device list alone.
        /// </summary>
        private async Task AddExternalDataSetAndSwitchToGraphView(ExternalDataSet dataSet)
        {
            // Do not reload the same file again
            if (workspaceFiles.Any(f => f.FullPath == dataSet.SourceFile))
            {
                // Returning here skips the rebuild and the mode switch; the caller still closes
                // its progress dialog.
                return;
            }

            // Add a new file to UI
            workspaceFiles.Add(new DataFileViewModel(dataSet.SourceFile));

            // Finally add the dataset containing actual data
            this.workspace.AddDataSet(dataSet);

            // Update chart
            await PrepareChartData().ConfigureAwait(false);

            ActiveMode = ActiveModeGraph;
        }

        /// <summary>
        /// Runs from the ActiveMode setter without being awaited. It re-reads the record lists from
        /// the workspace with the current slots and rebuilds only the table, leaving ChartData
        /// unchanged, while a progress dialog is shown.
        /// </summary>
        private async void BeforeCreateTable()
        {
            var controller = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringUpdatingTable"), Localization.GetValue("stringWait"), false, true);

            // Reloading the lists here matters because CreateTableView narrows the selection lists
            // each time it runs; without this a second table build would filter an already
            // filtered list.
            sortedMostraLogRecords = GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets);
            sortedExternalRecords = GetUniqueSortedRecords<ExternalDataSet>(this.workspace.DataSets);
            // With no first device chosen, the first slot gets every device's records; the second
            // and third slots hold their own device's records, or none while they are not chosen.
            sortedMostraLogRecordsSelectionOne = string.IsNullOrEmpty(SelectedDeviceSerialNumberFirst) ? GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets)
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberFirst));
            // A slot string that matches no data set, such as a device whose file was removed,
            // gives an empty list; for the first slot that means no records rather than all of
            // them.
            sortedMostraLogRecordsSelectionTwo = string.IsNullOrEmpty(SelectedDeviceSerialNumberAdditional) ? new List<DataRecord>()
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberAdditional));
            sortedMostraLogRecordsSelectionThree = string.IsNullOrEmpty(SelectedDeviceSerialNumberThird) ? new List<DataRecord>()
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberThird));
            // Builds the table from the lists just loaded, filtered by the current AnalyzeView
            // ranges.
            CreateTableView();

            // The dialog is closed only after the table is set, so the user cannot interact with a
            // half-built view.
            await controller.CloseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reloads the record lists, builds the chart container, publishes it if still the newest
        /// request, builds the table and then sets the availability and external flags. The chart
        /// gets the lists before CreateTableView filters them, so the chart holds all records of
        /// the slots while the table holds only those within the axis ranges.
        /// </summary>
        private async Task PrepareChartData()
        {
            // Each call takes the next number. Example: call A gets 1 and waits for the container;
            // call B starts and gets 2; when A resumes it sees 2, not 1, and returns without
            // touching ChartData, the table or the flags.
            var request = System.Threading.Interlocked.Increment(ref chartDataRequests);

            // Only a saved range is pushed into AnalyzeView; without one the AnalyzeView dates
            // stay as they were, and the last argument passed to the container builder is true.
            if (workspace.Settings.DateRangeIsSet)
            {
                AnalyzeView.DateRangeIsSet = true;
                AnalyzeView.MinimumDate = workspace.Settings.DateMinAxisValue;
                AnalyzeView.MaximumDate = workspace.Settings.DateMaxAxisValue;
            }

            // Get sorted records only once since they are used both in chart and table
            sortedMostraLogRecords = GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets);
            sortedExternalRecords = GetUniqueSortedRecords<ExternalDataSet>(this.workspace.DataSets);
            // The first slot falls back to every device's records when it is empty; the other two
            // slots stay empty until chosen.
            sortedMostraLogRecordsSelectionOne = string.IsNullOrEmpty(SelectedDeviceSerialNumberFirst) ? GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets)
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberFirst));
            sortedMostraLogRecordsSelectionTwo = string.IsNullOrEmpty(SelectedDeviceSerialNumberAdditional) ? new List<DataRecord>()
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberAdditional));
            sortedMostraLogRecordsSelectionThree = string.IsNullOrEmpty(SelectedDeviceSerialNumberThird) ? new List<DataRecord>()
                                                : GetUniqueSortedRecords<MostraLogDataSet>(this.workspace.DataSets.OfType<MostraLogDataSet>()
                                                                                                                   .Where(d => (d.DeviceSerialNumber + " " + d.DeviceName) == SelectedDeviceSerialNumberThird));
            // First create the container for viewing the data in a chart; a rebuild started in the
            // meantime supersedes this one.
            var chartData = await ChartDataContainer.FromDataRecords(sortedMostraLogRecordsSelectionOne, sortedMostraLogRecordsSelectionTwo, sortedMostraLogRecordsSelectionThree, sortedExternalRecords, this.workspace.DataSets, !workspace.Settings.DateRangeIsSet);
            // Returning here also skips CreateTableView and the flag updates, so a superseded
            // request leaves no trace in the UI.
            if (request != chartDataRequests)
                return;
            // CreateTableView runs after this and replaces the selection lists with filtered
            // copies, which ConvertToUnitsAsync later reuses.
            ChartData = chartData;
            // Then create the table view
            CreateTableView();

            // The external temperature and humidity series are switched on exactly when the new
            // data contain them; the dew point availability is set without driving an active flag.
            this.IsTemperatureExtAvailable = ChartData != null && ChartData.TemperatureExternal.Length > 0;
            this.IsTemperatureExtActive = this.IsTemperatureExtAvailable;

            this.IsHumidityExtAvailable = ChartData != null && ChartData.HumidityRelativeExternal.Length > 0;
            this.IsHumidityExtActive = this.IsHumidityExtAvailable;

            this.IsDewPointExtAvailable = ChartData != null && ChartData.DewPointExternal.Length > 0;
            
            // Availability of imported data is judged by the imported temperature series alone,
            // and both imported flags follow it.
            this.IsImportedDataAvailable = ChartData != null && ChartData.TemperatureImported.Length > 0;

            this.IsTemperatureImpActive = this.IsImportedDataAvailable;
            this.IsHumidityImpActive = this.IsImportedDataAvailable;            
        }

        /// <summary>
        /// Runs on a thread-pool thread when called from ConvertToUnitsAsync.
        /// </summary>
        private void ConvertToUnits(TemperatureUnit temperatureUnit)
        {
            // Converts each data set and the workspace settings' unit, so files added later load in the new unit.
            workspace.ConvertToUnits(temperatureUnit);
        }

        /// <summary>
        /// Opens the import dialog in the workspace's temperature unit. On OK with records, it
        /// builds an external data set in that unit and adds it behind a progress dialog; on OK
        /// without records it shows a message; on cancel it does nothing.
        /// </summary>
        private async Task ImportExternalFiles()
        {
            // Show dialog to get the data for import
            WindowExternalDataImportViewModel viewModel = new WindowExternalDataImportViewModel(this.workspace.Settings.TemperatureUnit);

            // ShowModalDialog returns true only when the dialog was confirmed; otherwise the view
            // model's records are ignored.
            if (UserInteractionService.Instance.ShowModalDialog(typeof(WindowExternalDataImport), viewModel))
            {
                if (viewModel.ImportedRecords != null && viewModel.ImportedRecords.Any())
                {
                    var progressController = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringApplyingData"), Localization.GetValue("stringWait"), false, true);
                    // The data set takes its path from the selected file, which
                    // AddExternalDataSetAndSwitchToGraphView uses to reject a repeated import.
                    var dataSet = await ExternalDataSet.CreateWithRecordsAsync(viewModel.SelectedFile, viewModel.ImportedRecords, this.workspace.Settings.TemperatureUnit);

                    // This awaits the full chart rebuild, so the progress dialog stays open until
                    // the chart is updated.
                    await AddExternalDataSetAndSwitchToGraphView(dataSet);

                    await progressController.CloseAsync().ConfigureAwait(false);
                }
                else
                {
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringNoDataImported"));
                }
            }
        }

        /// <summary>
        /// Filters the three device slots against the AnalyzeView ranges, writes the filtered lists
        /// back to the fields, appends the unfiltered external records and shows the result grouped
        /// by data set.
        /// </summary>
        private void CreateTableView()
        {
            // The capacity is an upper bound taken before filtering, so adding to the list never
            // has to grow it.
            var records = new List<DataRecord>(sortedMostraLogRecordsSelectionOne.Count + sortedMostraLogRecordsSelectionTwo.Count + sortedMostraLogRecordsSelectionThree.Count + sortedExternalRecords.Count);
            var filteredRecordsOne = new List<DataRecord>();

            foreach (var item in sortedMostraLogRecordsSelectionOne)
            {
                double checkMinT;
                double checkMaxT;
                // Records in Celsius are checked against the Celsius range, and records in any
                // other unit against the Fahrenheit range.
                if (item.TemperatureUnit.Equals(TemperatureUnit.Celsius))
                {
                    checkMinT = AnalyzeView.MinimumTemperatureCelsius;
                    checkMaxT = AnalyzeView.MaximumTemperatureCelsius;
                }
                else
                {
                    checkMinT = AnalyzeView.MinimumTemperatureFahrenheit;
                    checkMaxT = AnalyzeView.MaximumTemperatureFahrenheit;
                }
                // All bounds are strict. Example with the default Celsius range -20 to 80: a
                // record at 79.9 °C is kept and one at exactly 80.0 °C is dropped. Each record
                // must lie within both the relative and the absolute humidity ranges, whichever
                // humidity axis the chart shows.
                if (item.Timestamp > AnalyzeView.MinimumDate && item.Timestamp < AnalyzeView.MaximumDate
                    && item.Humidity > AnalyzeView.MinimumRelativeHumidity && item.Humidity < AnalyzeView.MaximumRelativeHumidity
                    && item.HumidityAbs > AnalyzeView.MinimumAbsoluteHumidity && item.HumidityAbs < AnalyzeView.MaximumAbsoluteHumidity
                    && item.Temperature > checkMinT && item.Temperature < checkMaxT)
                {

                    filteredRecordsOne.Add(item);
                }
            }

            // Replacing the field means any later reader of this list, including a second call to
            // this method, sees only the kept records.
            sortedMostraLogRecordsSelectionOne = filteredRecordsOne;

            var filteredRecordsTwo = new List<DataRecord>();

            foreach (var item in sortedMostraLogRecordsSelectionTwo)
            {
                double checkMinT;
                double checkMaxT;
                if (item.TemperatureUnit.Equals(TemperatureUnit.Celsius))
                {
                    checkMinT = AnalyzeView.MinimumTemperatureCelsius;
                    checkMaxT = AnalyzeView.MaximumTemperatureCelsius;
                }
                else
                {
                    checkMinT = AnalyzeView.MinimumTemperatureFahrenheit;
                    checkMaxT = AnalyzeView.MaximumTemperatureFahrenheit;
                }

                if (item.Timestamp > AnalyzeView.MinimumDate && item.Timestamp < AnalyzeView.MaximumDate
                    && item.Humidity > AnalyzeView.MinimumRelativeHumidity && item.Humidity < AnalyzeView.MaximumRelativeHumidity
                    && item.HumidityAbs > AnalyzeView.MinimumAbsoluteHumidity && item.HumidityAbs < AnalyzeView.MaximumAbsoluteHumidity
                    && item.Temperature > checkMinT && item.Temperature < checkMaxT)
                {

                    filteredRecordsTwo.Add(item);
                }
            }

            // The second slot uses the same rules as the first; an empty slot stays empty.
            sortedMostraLogRecordsSelectionTwo = filteredRecordsTwo;

            var filteredRecordsThree = new List<DataRecord>();

            foreach (var item in sortedMostraLogRecordsSelectionThree)
            {
                double checkMinT;
                double checkMaxT;
                if (item.TemperatureUnit.Equals(TemperatureUnit.Celsius))
                {
                    checkMinT = AnalyzeView.MinimumTemperatureCelsius;
                    checkMaxT = AnalyzeView.MaximumTemperatureCelsius;
                }
                else
                {
                    checkMinT = AnalyzeView.MinimumTemperatureFahrenheit;
                    checkMaxT = AnalyzeView.MaximumTemperatureFahrenheit;
                }

                if (item.Timestamp > AnalyzeView.MinimumDate && item.Timestamp < AnalyzeView.MaximumDate
                    && item.Humidity > AnalyzeView.MinimumRelativeHumidity && item.Humidity < AnalyzeView.MaximumRelativeHumidity
                    && item.HumidityAbs > AnalyzeView.MinimumAbsoluteHumidity && item.HumidityAbs < AnalyzeView.MaximumAbsoluteHumidity
                    && item.Temperature > checkMinT && item.Temperature < checkMaxT)
                {

                    filteredRecordsThree.Add(item);
                }
            }

            // After this all three slots hold filtered lists until PrepareChartData or
            // BeforeCreateTable reload them.
            sortedMostraLogRecordsSelectionThree = filteredRecordsThree;

            // Join records from various dataset
            records.AddRange(sortedMostraLogRecordsSelectionOne);
            records.AddRange(sortedMostraLogRecordsSelectionTwo);
            records.AddRange(sortedMostraLogRecordsSelectionThree);
            // External records skip the range filter and are always listed in full.
            records.AddRange(sortedExternalRecords);

            var tableData = new DataGridCollectionView(records);
            // Grouping by the DataSet property gives one group in the table per source data set.
            tableData.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DataRecord.DataSet)));

            // Assigning a new view notifies the grid and replaces any earlier view, including one
            // refreshed by ConvertToUnitsAsync.
            TableData = tableData;
        }

        /// <summary>
        /// The layout callback receives the printable width and height and builds a page from the
        /// chart and the workspace name; the job title is the program name followed by the
        /// workspace name.
        /// </summary>
        private async Task Print(LightningChartUltimate chart)
        {
            var controller = await UserInteractionService.Instance.ShowProgressDialog(Localization.GetValue("stringPrinting"), Localization.GetValue("stringWait"), false, true);
            // The print call runs between showing and closing the progress dialog, and is not
            // awaited, so the dialog closes as soon as the call returns.
            UserInteractionService.Instance.Print((w, h) => PrintLayoutProvider.CreatePrintLayout(chart, this.Name, w, h), "MostraLog - " + this.Name);
            await controller.CloseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the chart's current axes, opens the configuration dialog, and on OK clamps the
        /// axes to the scroll limits, stores the bounds in AnalyzeView and the settings, marks the
        /// date range as saved and rebuilds.
        /// </summary>
        private async Task ChartSettings(LightningChartUltimate chart)
        {
            // Math.Round rounds halves to even, so an axis minimum of 22.5 gives 22 and 23.5 gives
            // 24.
            temperatureMinimum = Math.Round(chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum);
            temperatureMaximum = Math.Round(chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum);
            humidityMinimum = Math.Round(chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum);
            humidityMaximum = Math.Round(chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum);
            // The X values are seconds after AnalyzeView.Origin, so an axis minimum of 3600
            // becomes Origin plus one hour.
            AnalyzeView.MinimumDate = AnalyzeView.Origin.AddSeconds(chart.ViewXY.XAxes[0].Minimum);
            AnalyzeView.MaximumDate = AnalyzeView.Origin.AddSeconds(chart.ViewXY.XAxes[0].Maximum);

            var minimumDateBackup = AnalyzeView.MinimumDate;
            var maximumDateBackup = AnalyzeView.MaximumDate;
            var previousMinTemperature = temperatureMinimum;
            var previousMaxTemperature = temperatureMaximum;
            var previousMinHumidity = humidityMinimum;
            var previousMaxHumidity = humidityMaximum;

            // The dialog receives the chart itself; after OK the code below reads the bounds back
            // from the chart's axes, not from the view model.
            WindowChartConfigurationViewModel viewModel = new WindowChartConfigurationViewModel(temperatureMinimum, temperatureMaximum, humidityMinimum, humidityMaximum, AnalyzeView.MinimumDate, AnalyzeView.MaximumDate, AnalyzeView.AxisIndexTemperature, AnalyzeView.AxisIndexHumidity, chart);

            // On cancel nothing is written to AnalyzeView or the settings, although the date range
            // in AnalyzeView was already replaced by the chart's X range above.
            if (UserInteractionService.Instance.ShowModalDialog(typeof(WindowChartConfiguration), viewModel))
            {
                // A humidity axis whose unit text is "%" is treated as relative humidity, and any
                // other text as absolute humidity; only the matching pair of AnalyzeView and
                // settings bounds changes.
                if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Units.Text == "%")
                {
                    // A bound past its scroll limit is pulled back to that limit on the chart and
                    // in AnalyzeView, so both always agree after this block.
                    if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum < AnalyzeView.MinimumScrollRelativeHumidity)
                    {
                        chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum = AnalyzeView.MinimumScrollRelativeHumidity;
                        AnalyzeView.MinimumRelativeHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum;
                    }
                    else
                    {
                        AnalyzeView.MinimumRelativeHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum;
                    }
                    if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum > AnalyzeView.MaximumScrollRelativeHumidity)
                    {
                        chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum = AnalyzeView.MaximumScrollRelativeHumidity;
                        AnalyzeView.MaximumRelativeHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum;
                    }
                    else
                    {
                        AnalyzeView.MaximumRelativeHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum;
                    }
                    // These rounded fields feed the next dialog, while the stored settings keep
                    // the unrounded bounds.
                    humidityMinimum = Math.Round(AnalyzeView.MinimumRelativeHumidity);
                    humidityMaximum = Math.Round(AnalyzeView.MaximumRelativeHumidity);

                    workspace.Settings.HumidityRelMinAxisValue = AnalyzeView.MinimumRelativeHumidity;
                    workspace.Settings.HumidityRelMaxAxisValue = AnalyzeView.MaximumRelativeHumidity;
                }
                else
                {
                    // The absolute branch clamps the same way against the absolute scroll limits.
                    if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum < AnalyzeView.MinimumScrollAbsoluteHumidity)
                    {
                        chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum = AnalyzeView.MinimumScrollAbsoluteHumidity;
                        AnalyzeView.MinimumAbsoluteHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum;
                    }
                    else
                    {
                        AnalyzeView.MinimumAbsoluteHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Minimum;
                    }
                    if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum > AnalyzeView.MaximumScrollAbsoluteHumidity)
                    {
                        chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum = AnalyzeView.MaximumScrollAbsoluteHumidity;
                        AnalyzeView.MaximumAbsoluteHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum;
                    }
                    else
                    {
                        AnalyzeView.MaximumAbsoluteHumidity = chart.ViewXY.YAxes[AnalyzeView.AxisIndexHumidity].Maximum;
                    }
                    humidityMinimum = Math.Round(AnalyzeView.MinimumAbsoluteHumidity);
                    humidityMaximum = Math.Round(AnalyzeView.MaximumAbsoluteHumidity);

                    workspace.Settings.HumidityAbsMinAxisValue = AnalyzeView.MinimumAbsoluteHumidity;
                    workspace.Settings.HumidityAbsMaxAxisValue = AnalyzeView.MaximumAbsoluteHumidity;
                }

                // A chart without a TemperatureUnit tag is treated as Celsius.
                var temperatureUnit = chart.Tag is TemperatureUnit temperatureUnitTag ? temperatureUnitTag : TemperatureUnit.Celsius;

                // Only the range of the chart's unit is updated; the other unit's range in
                // AnalyzeView and the settings stays as it was.
                switch (temperatureUnit)
                {
                    case TemperatureUnit.Celsius:

                        if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum < AnalyzeView.MinimumScrollTemperatureCelsius)
                        {
                            chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum = AnalyzeView.MinimumScrollTemperatureCelsius;
                            AnalyzeView.MinimumTemperatureCelsius = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum;
                        }
                        else
                        {
                            AnalyzeView.MinimumTemperatureCelsius = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum;
                        }
                        if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum > AnalyzeView.MaximumScrollTemperatureCelsius)
                        {
                            chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum = AnalyzeView.MaximumScrollTemperatureCelsius;
                            AnalyzeView.MaximumTemperatureCelsius = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum;
                        }
                        else
                        {
                            AnalyzeView.MaximumTemperatureCelsius = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum;
                        }
                        temperatureMinimum = Math.Round(AnalyzeView.MinimumTemperatureCelsius);
                        temperatureMaximum = Math.Round(AnalyzeView.MaximumTemperatureCelsius);

                        workspace.Settings.TemperatureMinAxisValueCel = AnalyzeView.MinimumTemperatureCelsius;
                        workspace.Settings.TemperatureMaxAxisValueCel = AnalyzeView.MaximumTemperatureCelsius;
                        break;
                    case TemperatureUnit.Fahrenheit:
                        if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum < AnalyzeView.MinimumScrollTemperatureFahrenheit)
                        {
                            chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum = AnalyzeView.MinimumScrollTemperatureFahrenheit;
                            AnalyzeView.MinimumTemperatureFahrenheit = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum;
                        }
                        else
                        {
                            AnalyzeView.MinimumTemperatureFahrenheit = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Minimum;
                        }
                        if (chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum > AnalyzeView.MaximumScrollTemperatureFahrenheit)
                        {
                            chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum = AnalyzeView.MaximumScrollTemperatureFahrenheit;
                            AnalyzeView.MaximumTemperatureFahrenheit = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum;
                        }
                        else
                        {
                            AnalyzeView.MaximumTemperatureFahrenheit = chart.ViewXY.YAxes[AnalyzeView.AxisIndexTemperature].Maximum;
                        }
                        temperatureMinimum = Math.Round(AnalyzeView.MinimumTemperatureFahrenheit);
                        temperatureMaximum = Math.Round(AnalyzeView.MaximumTemperatureFahrenheit);

                        workspace.Settings.TemperatureMinAxisValueFah = AnalyzeView.MinimumTemperatureFahrenheit;
                        workspace.Settings.TemperatureMaxAxisValueFah = AnalyzeView.MaximumTemperatureFahrenheit;
                        break;
                    default:
                        // A unit other than Celsius or Fahrenheit throws here, after the humidity
                        // bounds have already been written.
                        throw new InvalidOperationException("Unexpected temperature unit encountered: " + temperatureUnit);
                }
     
                // The dates are read again because the dialog may have changed the X axis.
                AnalyzeView.MinimumDate = AnalyzeView.Origin.AddSeconds(chart.ViewXY.XAxes[0].Minimum);
                AnalyzeView.MaximumDate = AnalyzeView.Origin.AddSeconds(chart.ViewXY.XAxes[0].Maximum);

                // With this flag set, every later PrepareChartData loads these dates into
                // AnalyzeView and passes false as the container builder's last argument.
                workspace.Settings.DateRangeIsSet = true;
                workspace.Settings.DateMinAxisValue = AnalyzeView.MinimumDate;
                workspace.Settings.DateMaxAxisValue = AnalyzeView.MaximumDate;

                // The rebuild filters the table by the new ranges; the chart gets the unfiltered
                // slot lists.
                await PrepareChartData().ConfigureAwait(false);

            }
        }

        /// <summary>
        /// Does nothing unless the workspace removed a data set for the path. Slot selections are
        /// kept, so a slot that named the removed device now matches nothing and yields an empty
        /// list.
        /// </summary>
        private async Task RemoveFile(DataFileViewModel item)
        {
            // Update model
            bool fileWasRemoved = this.workspace.RemoveDataSet(item.FullPath);
            // The UI entry, rebuild, notification and device list change only after the model
            // removal succeeded, so Files stays in step with the workspace.
            if (fileWasRemoved)
            {
                // Remove deletes the first entry equal to the item passed in, which is the entry
                // the remove command was bound to.
                this.workspaceFiles.Remove(item);

                // Rebuilding before raising the callback means listeners see chart data without
                // the removed file.
                await PrepareChartData().ConfigureAwait(false);

                if (this.FileUpdateEventCallback != null)
                {
                    this.FileUpdateEventCallback.BeginInvoke(this, EventArgs.Empty, null, null);
                }

                // With the device count now lower, the additional or third flags may be switched
                // off here.
                InitializeDeviceSerialNumbers();
            }
        }

        /// <summary>
        /// Any settings change in the workspace reaches here; passing null and then the same object
        /// makes every Settings binding re-read, since the setter notifies on each assignment.
        /// </summary>
        private void OnChartSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // refresh settings
            var tmp = Settings;
            // While null is assigned, anything that reads Settings or workspace.Settings gets
            // null.
            Settings = null;
            Settings = tmp;
        }

        /// <summary>
        /// Reacts to the combined selection and to each of the three slot properties by name, so
        /// changing a selection in any of these ways starts a rebuild.
        /// </summary>
        private void WorkspaceViewModel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // The names are compared as fixed strings and must stay equal to the property names;
            // renaming a property without changing this text stops the rebuild.
            if (e.PropertyName == "SelectedDeviceSerialNumber" || e.PropertyName == "SelectedDeviceSerialNumberFirst" || e.PropertyName == "SelectedDeviceSerialNumberAdditional" || e.PropertyName == "SelectedDeviceSerialNumberThird")
            {
                // Fire and forget: the task is not awaited, so exceptions are not observed here.
                // One user selection can raise several notifications and therefore start several
                // overlapping rebuilds; only the latest one shows its result.
                this.PrepareChartData().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Collects the distinct device labels of the loaded device data sets in data set order,
        /// then switches off the series flags of slots that have no device.
        /// </summary>
        private void InitializeDeviceSerialNumbers()
        {
            DeviceSerialNumbers = new List<string>();
            // Only MostraLogDataSet instances count, so imported external data never adds a
            // device.
            foreach (var dataSet in this.workspace.DataSets.OfType<MostraLogDataSet>())
            {

                // Contains compares the labels as exact strings, so two data sets from the same
                // device produce one entry.
                if (!DeviceSerialNumbers.Contains(dataSet.DeviceSerialNumber + " " + dataSet.DeviceName))
                {
                    DeviceSerialNumbers.Add(dataSet.DeviceSerialNumber + " " + dataSet.DeviceName);
                }
            }

            // With zero or one device both the additional and third groups go off; the check below
            // then clears the third group again, with no further effect.
            if (DeviceSerialNumbers.Count < 2)
            {
                IsTemperatureIntAdditionalActive = false;
                IsTemperatureExtAdditionalActive = false;
                IsHumidityIntAdditionalActive = false;
                IsHumidityExtAdditionalActive = false;
                IsDewPointIntAdditionalActive = false;
                IsDewPointExtAdditionalActive = false;
                IsTempAlarmThresholdAdditionalActive = false;
                IsHumAlarmThresholdAdditionalActive = false;
                
                IsTemperatureIntThirdActive = false;
                IsTemperatureExtThirdActive = false;
                IsHumidityIntThirdActive = false;
                IsHumidityExtThirdActive = false;
                IsDewPointIntThirdActive = false;
                IsDewPointExtThirdActive = false;
                IsTempAlarmThresholdThirdActive = false;
                IsHumAlarmThresholdThirdActive = false;
            }
            // Example: with two devices only the third group goes off; with three or more devices
            // every flag keeps its value.
            if (DeviceSerialNumbers.Count < 3)
            {
                IsTemperatureIntThirdActive = false;
                IsTemperatureExtThirdActive = false;
                IsHumidityIntThirdActive = false;
                IsHumidityExtThirdActive = false;
                IsDewPointIntThirdActive = false;
                IsDewPointExtThirdActive = false;
                IsTempAlarmThresholdThirdActive = false;
                IsHumAlarmThresholdThirdActive = false;
            }
        }

        #endregion
    }
}
