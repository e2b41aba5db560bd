using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.ViewModel;

using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Cyviria.MostraLog
{
    /// <summary>
    /// The start window; its DataContext is a <see cref="MainWindowViewModel"/>.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            RestorePlacement(ApplicationSettings.Current.WindowPlacement);
            DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is INotifyPropertyChanged oldViewModel)
                    oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                if (e.NewValue is INotifyPropertyChanged newViewModel)
                    newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            };
        }

        private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        /// <summary>
        /// Applies "state/screen/originX;originY/width;height/left;top;width;height" if the window rectangle lies
        /// within the virtual screen; otherwise the defaults stay.
        /// </summary>
        private void RestorePlacement(string placement)
        {
            try
            {
                string[] parts = placement.Split('/');
                double[] r = parts[4].Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (r[2] > 0 && r[3] > 0 && r[0] >= SystemParameters.VirtualScreenLeft && r[1] >= SystemParameters.VirtualScreenTop
                    && r[0] + r[2] <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                    && r[1] + r[3] <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = r[0];
                    Top = r[1];
                    Width = r[2];
                    Height = r[3];
                    if (int.Parse(parts[0], CultureInfo.InvariantCulture) == (int)WindowState.Maximized)
                        WindowState = WindowState.Maximized;
                }
            }
            catch (SystemException)
            {
                // A missing or malformed value keeps the defaults.
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((ICommand)ViewModel.InitializeCommand).Execute(null);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The handler sets e.Cancel before its first await, so the returned task is not awaited.
            _ = ViewModel.RequestWindowCloseCommand.Execute(e);
            if (e.Cancel)
                return;

            // RestoreBounds is empty once the window is closed, so the placement is taken here.
            Rect r = RestoreBounds;
            int state = WindowState == WindowState.Maximized ? (int)WindowState.Maximized : (int)WindowState.Normal;
            ApplicationSettings.Current.WindowPlacement = FormattableString.Invariant(
                $"{state}/0/0;0/{SystemParameters.PrimaryScreenWidth};{SystemParameters.PrimaryScreenHeight}/{r.Left};{r.Top};{r.Width};{r.Height}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Shutdown saves the application settings, including the placement stored above.
            ((ICommand)ViewModel.ShutdownCommand).Execute(null);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // May be raised on a pool thread, and while Closing runs: Close is always posted to the dispatcher.
            if (e.PropertyName == nameof(MainWindowViewModel.CloseTrigger) && ((MainWindowViewModel)sender).CloseTrigger)
                _ = Dispatcher.BeginInvoke(new Action(Close));
        }

        private void Manual_Click(object sender, RoutedEventArgs e)
        {
            _ = ViewModel.OpenManualCommand.Execute(new Uri(ViewModel.ProductManual));
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            _ = ViewModel.ContactSupportCommand.Execute(new Uri(ViewModel.ProductSupport));
        }
    }
}
