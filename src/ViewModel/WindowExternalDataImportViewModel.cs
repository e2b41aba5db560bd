/*
 * Lets the user pick a text file, describe its layout, map its columns to the required data types
 * and import it through one shared ExternalDataImporter. A change to any layout setting re-runs
 * RefreshPreview. It checks the settings through the IDataErrorInfo indexer, then configures the
 * importer on a pool thread and loads a preview table. Each new preview publishes its column names
 * as ImportedFields, which clears every column assignment, and the assignments' own change events
 * then recompute IsDataAssignmentDone. PrepareImport resets the result state; Import runs the
 * importer with the culture picked by DataFormatIndex, reports errors or success and drops the
 * preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace Cyviria.MostraLog.ViewModel
{
    /// <summary>
    /// Change notifications go through BindableBase.SetProperty, which notifies and returns true
    /// only when the value actually changes; several setters here rely on that return value to run
    /// their side effects once per change.
    /// </summary>
    internal sealed class WindowExternalDataImportViewModel : BindableBase, IDataErrorInfo
    {
        /// <summary>
        /// Parsing cultures, matched by position to the three samples in DataFormatItems: de-DE for
        /// the day-first sample with a decimal comma, then en-GB and en-US for the two slash forms.
        /// Import indexes this array with DataFormatIndex, so that index has to stay within 0 to 2.
        /// </summary>
        private static readonly CultureInfo[] Cultures = new CultureInfo[]
        {
            CultureInfo.GetCultureInfo("de-DE"),
            CultureInfo.GetCultureInfo("en-GB"),
            CultureInfo.GetCultureInfo("en-US")
        };
        

        /// <summary>
        /// Captured from the synchronization context current at construction, so the view model
        /// must be created where one exists, such as the UI thread;
        /// FromCurrentSynchronizationContext throws otherwise.
        /// </summary>
        private readonly TaskScheduler uiTaskScheduler;
        /// <summary>
        /// Shared by preview and import: Setup stores the layout that GetPreviewData then reads.
        /// RefreshPreview locks on this object so overlapping refreshes do not interleave Setup
        /// with reading.
        /// </summary>
        private readonly ExternalDataImporter dataImporter;

        private string selectedFile;
        private bool isExistingFileSelected;
        /// <summary>
        /// Both header-row switches start on, so the first preview assumes a configuration row
        /// followed by a row of column names.
        /// </summary>
        private bool firstRowContainsConfig = true;
        private bool secondRowContainsNames = true;
        private bool isDelimitedConfigSelected = true;
        private bool isDataFormatConfigured;
        private FieldDelimiter selectedFieldDelimiter;
        /// <summary>
        /// These text defaults pass the indexer checks from the start: a one-character custom
        /// delimiter and a width of 10.
        /// </summary>
        private string customDelimiter = "-";
        private string fieldWidth = "10";
        private DataTable previewData;
        private IEnumerable<string> importedFields;
        private bool isDataAssignmentDone;
        private TemperatureUnit temperatureUnit;
        private int dataFormatIndex;
        private bool isImportComplete;
        private IEnumerable<string> importMessages;
        private bool isImportSuccessful;
        private string importResultMessage;

        

        public WindowExternalDataImportViewModel(TemperatureUnit targetUnits)
        {
            uiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The importer gets the target units once here; the unit chosen in TemperatureUnit is
            // passed separately on each Import.
            dataImporter = new ExternalDataImporter(targetUnits);

            DataAssignment = new List<ExternalDataAssignment>();

            // One assignment per RequiredDataType value, each watched so that IsDataAssignmentDone
            // follows every change to it.
            foreach (RequiredDataType type in Enum.GetValues(typeof(RequiredDataType)))
            {
                var assignment = new ExternalDataAssignment(type);
                assignment.PropertyChanged += Assignment_PropertyChanged;
                DataAssignment.Add(assignment);
            }

            // Set through the field, so no change notification is raised during construction.
            this.temperatureUnit = TemperatureUnit.Celsius;
            this.DataFormatItems = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[] { "31.12.2016 21:00 - 0,5", "31/12/2016 9:00 PM - 0.5", "12/31/2016 9:00 PM - 0.5" });

            // Listens to its own notifications so that a change to a layout setting refreshes the
            // preview; see This_PropertyChanged.
            this.PropertyChanged += This_PropertyChanged;

            this.BrowseFileCommand = new DelegateCommand(BrowseFile);
            // RefreshPreview also runs from This_PropertyChanged, but a change of SelectedFile
            // does not trigger it, so after picking a file this command loads the preview.
            this.RefreshPreviewCommand = DelegateCommand.FromAsyncHandler(RefreshPreview);
            this.PrepareImportCommand = new DelegateCommand(PrepareImport);
            this.ImportCommand = DelegateCommand.FromAsyncHandler(Import);
            this.CleanupPreviewCommand = new DelegateCommand(DisposePreviewData);
        }

        #region Public Interface

        #region Properties
        
        #region Import Data Selection

        /// <summary>
        /// Set at the very end of Import, after IsImportComplete; it is an auto-property and raises
        /// no change notification.
        /// </summary>
        public IEnumerable<ExternalDataRecord> ImportedRecords { get; private set; }

        public bool IsExistingFileSelected
        {
            get { return this.isExistingFileSelected; }
            private set { SetProperty(ref this.isExistingFileSelected, value); }
        }

        public bool IsDataFormatConfigured
        {
            get { return this.isDataFormatConfigured; }
            private set { SetProperty(ref this.isDataFormatConfigured, value); }
        }

        public bool SecondRowContainsNames
        {
            get { return this.secondRowContainsNames; }
            set { SetProperty(ref this.secondRowContainsNames, value); }
        }

        public bool FirstRowContainsConfig
        {
            get { return this.firstRowContainsConfig; }
            set { SetProperty(ref this.firstRowContainsConfig, value); }
        }

        public bool IsDelimitedConfigSelected
        {
            get { return this.isDelimitedConfigSelected; }
            set { SetProperty(ref this.isDelimitedConfigSelected, value); }
        }

        public FieldDelimiter SelectedFieldDelimiter
        {
            get { return this.selectedFieldDelimiter; }
            set { SetProperty(ref this.selectedFieldDelimiter, value); }
        }

        public string CustomDelimiter
        {
            get { return this.customDelimiter; }
            set { SetProperty(ref this.customDelimiter, value); }
        }

        public string FieldWidth
        {
            get { return this.fieldWidth; }
            set { SetProperty(ref this.fieldWidth, value); }
        }

        public string SelectedFile
        {
            get { return this.selectedFile; }
            set
            {
                // Existence is re-checked only when the path actually changes; File.Exists returns
                // false rather than throwing for null, empty or malformed paths, and the catch
                // keeps the flag false on any other failure.
                if (SetProperty(ref this.selectedFile, value))
                {
                    try
                    {
                        this.IsExistingFileSelected = File.Exists(this.SelectedFile);
                    }
                    catch
                    {
                        this.IsExistingFileSelected = false;
                    }
                }
            }
        }

        public DataTable PreviewData
        {
            get { return this.previewData; }
            private set
            {
                if (SetProperty(ref this.previewData, value))
                {
                    if (value != null)
                    {
                        // Column names are taken as a deferred query, and a new query object is
                        // built for each table. ImportedFields therefore always sees a change, and
                        // every assignment is reset. Setting null, as DisposePreviewData does,
                        // leaves ImportedFields and the assignments as they were.
                        this.ImportedFields = value.Columns.OfType<DataColumn>().Select(c => c.ColumnName);
                    }
                }
            }
        }

        #endregion

        #region Data Assignment

        public IEnumerable<string> ImportedFields
        {
            get { return this.importedFields; }
            private set
            {
                if (SetProperty(ref this.importedFields, value))
                {
                    // Invalidate assignments
                    foreach (ExternalDataAssignment assignment in DataAssignment)
                    {
                        // -1 marks the field as unassigned; Assignment_PropertyChanged counts only
                        // indices of 0 or more as assigned, so a new column layout forces the
                        // mapping to be redone.
                        assignment.FieldIndex = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Holds exactly one entry per RequiredDataType value, built in the constructor and passed
        /// as a whole to Import.
        /// </summary>
        public ICollection<ExternalDataAssignment> DataAssignment { get; private set; }

        #endregion

        #region Data Format

        public TemperatureUnit TemperatureUnit
        {
            get { return this.temperatureUnit; }
            set { SetProperty(ref this.temperatureUnit, value); }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> DataFormatItems { get; private set; }

        /// <summary>
        /// Position in both DataFormatItems and Cultures; it starts at 0, the de-DE sample.
        /// </summary>
        public int DataFormatIndex
        {
            get { return this.dataFormatIndex; }
            set { SetProperty(ref this.dataFormatIndex, value); }
        }

        #endregion

        #region Import

        public bool IsDataAssignmentDone
        {
            get { return this.isDataAssignmentDone; }
            private set { SetProperty(ref this.isDataAssignmentDone, value); }
        }

        public bool IsImportComplete
        {
            get { return this.isImportComplete; }
            private set { SetProperty(ref this.isImportComplete, value); }
        }

        public IEnumerable<string> ImportMessages
        {
            get { return this.importMessages; }
            private set { SetProperty(ref this.importMessages, value); }
        }

        public bool IsImportSuccessful
        {
            get { return this.isImportSuccessful; }
            private set { SetProperty(ref this.isImportSuccessful, value); }
        }

        public string ImportResultMessage
        {
            get { return this.importResultMessage; }
            private set { SetProperty(ref this.importResultMessage, value); }
        }

        #endregion

        #endregion

        #region Commands

        public DelegateCommand BrowseFileCommand { get; private set; }

        public DelegateCommand RefreshPreviewCommand { get; private set; }

        public DelegateCommand PrepareImportCommand { get; private set; }

        public DelegateCommand ImportCommand { get; private set; }

        public DelegateCommand CleanupPreviewCommand { get; private set; }
        
        #endregion

        #region Error reporting / validation

        /// <summary>
        /// Only per-property messages are used, and an empty string means no error.
        /// </summary>
        public string Error { get { return string.Empty; } }

        public string this[string columnName]
        {
            get
            {
                // An empty string means valid. CustomDelimiter is checked whatever delimiter is
                // selected, though RefreshPreview consults it only when Custom is chosen.
                switch (columnName)
                {
                    case "CustomDelimiter":
                        if (string.IsNullOrEmpty(this.CustomDelimiter))
                        {
                            return Localization.GetValue("stringDelimiterEmpty");
                        }
                        break;
                    
                    case "FieldWidth":
                        // A width must parse as a positive int. "10" passes. "0" and "-3" fail
                        // through the thrown ArgumentException. "abc" or an overflowing value fail
                        // through the parse exception. Every failure maps to the same message.
                        try
                        {
                            if (int.Parse(this.FieldWidth) <= 0)
                            {
                                throw new ArgumentException();
                            }
                            return string.Empty;
                        }
                        catch
                        {
                            return Localization.GetValue("stringFieldLengthInvalid");
                        }
                }

                return string.Empty;
            }
        }

        #endregion

        #endregion

        #region Private methods

        private string GetDelimiterString()
        {
            // Comma, Tab and Semicolon map to fixed characters; every other value, Custom
            // included, falls through to the user's text.
            switch (this.SelectedFieldDelimiter)
            {
                case FieldDelimiter.Comma:
                    return ",";
                    
                case FieldDelimiter.Tab:
                    return "\t";
                    
                case FieldDelimiter.Semicolon:
                    return ";";
                    
                default:
                    return this.CustomDelimiter;
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. Only the six layout settings re-run
        /// the preview, so changes to SelectedFile, TemperatureUnit or DataFormatIndex do not.
        /// </summary>
        private async void This_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "FirstRowContainsConfig":
                case "SecondRowContainsNames":
                case "IsDelimitedConfigSelected":
                case "SelectedFieldDelimiter":
                case "CustomDelimiter":
                case "FieldWidth":

                    await RefreshPreview().ConfigureAwait(false);
                    break;
            }
        }

        private async Task RefreshPreview()
        {
            // IsDataFormatConfigured is true only when the setting this mode actually uses passes
            // the indexer check. Fixed-width mode checks the field width. Delimited mode checks
            // the custom text only when Custom is selected, and the built-in delimiters need no
            // check.
            if (!this.IsDelimitedConfigSelected)
            {
                this.IsDataFormatConfigured = string.IsNullOrEmpty(this["FieldWidth"]);
            }
            else
            {
                if (this.SelectedFieldDelimiter == FieldDelimiter.Custom)
                {
                    this.IsDataFormatConfigured = string.IsNullOrEmpty(this["CustomDelimiter"]);
                }
                else
                {
                    this.IsDataFormatConfigured = true;
                }
            }

            // When the check fails, the previous preview stays in place.
            if (this.IsDataFormatConfigured)
            {
                await Task.Run(() =>
                {
                    // Runs on a pool thread, so PreviewData and its change notifications are
                    // raised off the UI thread. Refreshes started by quick changes take turns on
                    // the shared importer, and each one reads the settings current at its turn.
                    lock (dataImporter)
                    {
                        // The old table is disposed before a new one is loaded, so one table is
                        // never shared between two previews.
                        DisposePreviewData();
                        // The width is parsed only in fixed-width mode, where it is used and has
                        // passed validation above.
                        dataImporter.Setup(this.FirstRowContainsConfig, this.SecondRowContainsNames, this.IsDelimitedConfigSelected, GetDelimiterString(), this.IsDelimitedConfigSelected ? 0 : int.Parse(this.FieldWidth));

                        // Assigning the new table also republishes ImportedFields, which clears
                        // every assignment.
                        this.PreviewData = dataImporter.GetPreviewData(this.SelectedFile);
                    }
                }).ConfigureAwait(false);
            }
        }

        private void DisposePreviewData()
        {
            // The property is cleared before the table is disposed, so bindings let go of it
            // first; with no preview loaded the call does nothing.
            if (this.PreviewData != null)
            {
                DataTable dataTable = this.PreviewData;
                this.PreviewData = null;
                dataTable.Dispose();
            }
        }

        private void BrowseFile()
        {
            // Show file open dialog
            string selectedFile = UserInteractionService.Instance.ShowOpenFileDialog(
                Localization.GetValue("stringSelectImportFile"),
                Localization.GetValue("stringImportFiles") + "|*.txt;*.dat|" + Localization.GetValue("stringAllFiles") + "|*.*");

            // A null or empty result, as from a cancelled dialog, keeps the previous file.
            if (!string.IsNullOrEmpty(selectedFile))
            {
                this.SelectedFile = selectedFile;
            }
        }

        private void Assignment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Recomputed on any property change of any assignment; true only when every required
            // type points at a column.
            this.IsDataAssignmentDone = this.DataAssignment.All(a => a.FieldIndex >= 0);
        }

        private void PrepareImport()
        {
            // Clears the outcome of a previous run before a new import; ImportMessages goes back
            // to null because only the error path sets it.
            this.IsImportComplete = false;
            this.ImportResultMessage = string.Empty;
            this.ImportMessages = null;
        }

        private Task Import()
        {
            return Task.Run(() =>
            {
                // Runs on a pool thread with the file's unit and the culture chosen by
                // DataFormatIndex; the importer's Errors are read right after this call.
                IEnumerable<ExternalDataRecord> records = dataImporter.Import(this.SelectedFile, this.DataAssignment, this.TemperatureUnit, Cultures[DataFormatIndex]);

                // Any error marks the import as unsuccessful, yet the returned records are still
                // handed out below.
                if (dataImporter.Errors.Any())
                {
                    // There were some errors
                    this.ImportMessages = dataImporter.Errors;
                    this.ImportResultMessage = Localization.GetValue("stringImportCompleteErrors");
                    this.IsImportSuccessful = false;
                }
                else
                {
                    // No errors
                    this.ImportResultMessage = Localization.GetValue("stringImportComplete");
                    this.IsImportSuccessful = true;
                
                }

                // The preview is dropped once the import has run, whatever its outcome.
                DisposePreviewData();

                this.IsImportComplete = true;
                this.ImportedRecords = records;
            });
        }
        
        #endregion
    }
}
