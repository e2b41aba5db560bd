/*
 * Code-behind of the device configuration dialog: it shows the device settings only when the
 * DataContext is a WindowDeviceConfigurationViewModel, and once the window has closed it runs the
 * ShutdownCommand of a WindowStandardConfigurationViewModel.
 */
using Cyviria.MostraLog.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyviria.MostraLog.View
{
    public partial class WindowDeviceConfiguration : Window
    {
        public WindowDeviceConfiguration()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The standard configuration for all loggers has no device name and clock.
            deviceSettings.Visibility = e.NewValue is WindowDeviceConfigurationViewModel ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // A DataContext of any other type closes the window without a shutdown.
            ICommand shutdown = (DataContext as WindowStandardConfigurationViewModel)?.ShutdownCommand;
            shutdown?.Execute(null);
        }
    }
}
