// Stands in for MahApps.Metro's DialogManager.ShowProgressAsync: a small replacement written from the
// program's callers, showing a plain WPF window instead of an in-window overlay. Like the overlay, it holds
// the owner window (disabled, as a modal dialog does) until the job closes it.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        /// <summary>Progress windows showing; the owner is enabled again when the last one closes. UI thread only.</summary>
        static int showing;

        [DllImport("user32.dll")]
        static extern bool EnableWindow(IntPtr window, bool enable);

        /// <summary>Shows a progress window owned by <paramref name="owner"/>; callable from any thread.</summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this Window owner, string title, string message, bool isCancelable)
        {
            return owner.Dispatcher.CheckAccess()
                ? Task.FromResult(Show(owner, title, message, isCancelable))
                : owner.Dispatcher.InvokeAsync(() => Show(owner, title, message, isCancelable)).Task;
        }

        static ProgressDialogController Show(Window owner, string title, string message, bool isCancelable)
        {
            var controller = new ProgressDialogController();
            controller.SetCancelable(isCancelable);
            var bar = new ProgressBar { Height = 16, Maximum = 1, Margin = new Thickness(0, 12, 0, 12) };
            var cancel = new Button { Content = "Cancel", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            var window = new Window
            {
                Title = title,
                Owner = owner,
                Content = panel,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
            };

            var closed = false;
            var pending = 0;
            Action apply = () =>
            {
                Interlocked.Exchange(ref pending, 0);
                var p = controller.Progress;
                bar.IsIndeterminate = double.IsNaN(p);
                if (!bar.IsIndeterminate)
                    bar.Value = p;
                cancel.Visibility = controller.IsCancelable ? Visibility.Visible : Visibility.Collapsed;
            };
            // Coalesces bursts of updates from worker threads into one dispatcher call.
            controller.Changed = () =>
            {
                if (Interlocked.Exchange(ref pending, 1) == 0)
                    window.Dispatcher.BeginInvoke(apply);
            };
            // Only the job closes it (after a Cancel too): the window's own X does nothing. The owner is
            // enabled before the window closes, so that it gets the activation back.
            var ownerHandle = new WindowInteropHelper(owner).Handle;
            controller.Closer = () => window.Dispatcher.InvokeAsync(() =>
            {
                if (closed)
                    return;
                closed = true;
                if (--showing == 0)
                    _ = EnableWindow(ownerHandle, true);
                window.Close();
            }).Task;
            window.Closing += (s, e) => e.Cancel = !closed;
            cancel.Click += (s, e) =>
            {
                cancel.IsEnabled = false;
                controller.OnCanceled();
            };

            apply();
            window.Show();
            if (showing++ == 0)
                _ = EnableWindow(ownerHandle, false);
            return controller;
        }
    }
}
