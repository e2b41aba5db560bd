using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyviria.MostraLog.View
{
    public partial class WindowChartConfiguration : Window
    {
        public WindowChartConfiguration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CancelCommand raises CloseTrigger, which would end the dialog with true; the trigger is
        /// unhooked first so IsCancel ends it with false.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            BindingOperations.ClearBinding(this, DialogBehavior.CloseTriggerProperty);
            ((ICommand)((ViewModel.WindowChartConfigurationViewModel)DataContext).CancelCommand).Execute(null);
        }
    }
}
