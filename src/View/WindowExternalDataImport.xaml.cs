/*
 * Runs an import wizard whose page is the pages control's selected index. Back and Next step that
 * index by one. Moving from page 2 onto the import page first runs the prepare and import
 * commands. UpdateButtons runs after every page change and after every property change of the view
 * model. It sets the buttons and the progress bar from the current page and the view model's
 * flags. A changed file path refreshes the preview, and closing the window cleans it up.
 */
using Cyviria.MostraLog.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// A five-page wizard: the page shown is view state, the buttons follow the view model's progress flags.
    /// </summary>
    public partial class WindowExternalDataImport : Window
    {
        /// <summary>
        /// On page 3 the import runs. Page 4 is the last page, where Next is off and Finish is on.
        /// </summary>
        private const int ImportPage = 3;
        private const int ReadyPage = 4;

        public WindowExternalDataImport()
        {
            InitializeComponent();
        }

        private WindowExternalDataImportViewModel ViewModel
        {
            get { return (WindowExternalDataImportViewModel)DataContext; }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is INotifyPropertyChanged viewModel)
            {
                // The import raises its flags on a pool thread.
                viewModel.PropertyChanged += (s, args) => Dispatcher.BeginInvoke(new Action(UpdateButtons));
                UpdateButtons();
            }
        }

        private void UpdateButtons()
        {
            var vm = ViewModel;
            int page = pages.SelectedIndex;
            // On the import page, Back stays off until the import completes. On page 0 it is
            // always off.
            btnBack.IsEnabled = page > 0 && (page != ImportPage || vm.IsImportComplete);
            // Next needs both the file and format flags on page 0, is always on for page 1, and
            // needs the data assignment on page 2. On the import page it needs a completed import.
            // Any other page, such as 4, turns it off.
            btnNext.IsEnabled = page == 0 ? vm.IsExistingFileSelected && vm.IsDataFormatConfigured
                : page == 1 || (page == 2 && vm.IsDataAssignmentDone) || (page == ImportPage && vm.IsImportComplete);
            btnFinish.IsEnabled = page == ReadyPage;
            // The bar moves indeterminately until the import completes, then shows full.
            progress.IsIndeterminate = !vm.IsImportComplete;
            progress.Value = vm.IsImportComplete ? progress.Maximum : 0;
        }

        private void ShowPage(int page)
        {
            pages.SelectedIndex = page;
            UpdateButtons();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(pages.SelectedIndex - 1);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            int page = pages.SelectedIndex + 1;
            if (page == ImportPage)
            {
                // PrepareImport runs synchronously, the import then completes on a pool thread.
                ((ICommand)ViewModel.PrepareImportCommand).Execute(null);
                ((ICommand)ViewModel.ImportCommand).Execute(null);
            }

            ShowPage(page);
        }

        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown modally, setting DialogResult closes it, and ShowDialog
            // returns true.
            DialogResult = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ((ICommand)ViewModel.CleanupPreviewCommand).Execute(null);
        }

        private void SelectedFile_Updated(object sender, DataTransferEventArgs e)
        {
            // Deferred until the view model has checked whether the new file exists.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DataContext is WindowExternalDataImportViewModel vm && vm.IsExistingFileSelected)
                {
                    ((ICommand)vm.RefreshPreviewCommand).Execute(null);
                }
            }));
        }

        private void Preview_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Column names such as "Temp. [°C]" are no valid binding paths: bind the column's descriptor instead.
            if (e.Column is DataGridBoundColumn column)
            {
                column.Binding = new Binding { Path = new PropertyPath("(0)", e.PropertyDescriptor) };
            }
        }
    }
}
