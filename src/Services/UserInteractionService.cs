/*
 * Lets view models reach the user from any thread. Register stores the main window, its dispatcher
 * and the message receiver, and each dialog method then runs its WPF work synchronously on that
 * dispatcher through OnUiThread. The calling thread waits for the result. The Task-returning
 * methods only wrap finished results, except ShowProgressDialog, whose task completes once the
 * dialog is shown. ShowMessage goes to the registered notifier and does nothing before Register.
 */
using MahApps.Metro.Controls.Dialogs;

using Microsoft.Win32;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Cyviria.MostraLog.Services
{
    /// <summary>
    /// Shows dialogs and messages to the user on the UI thread, whichever thread asks.
    /// Until a main window is registered nobody can be asked: progress is not shown, files are not
    /// chosen and questions are answered with Cancel.
    /// </summary>
    internal sealed class UserInteractionService
    {
        /// <summary>
        /// Held as object and cast to Window at each use; null until Register, and the dialog
        /// methods test it before touching dispatcher.
        /// </summary>
        private object mainWindow;
        private Dispatcher dispatcher;
        private IUserNotifier notifier;

        private UserInteractionService()
        {
        }

        /// <summary>
        /// The single instance; EntryPoint registers the main window and its view model with it
        /// before the application runs.
        /// </summary>
        public static UserInteractionService Instance { get; } = new UserInteractionService();

        /// <summary>
        /// Registers the window that owns the dialogs and the receiver of messages.
        /// </summary>
        public void Register(Window owner, IUserNotifier userNotifier)
        {
            // A later call replaces the earlier window, dispatcher and notifier.
            mainWindow = owner;
            dispatcher = owner.Dispatcher;
            notifier = userNotifier;
        }

        public Task<ProgressDialogController> ShowProgressDialog(string title, string message, bool isCancelable, bool isIndeterminate)
        {
            if (mainWindow == null)
                return Task.FromResult(new ProgressDialogController());
            // The lambda is async, so Invoke returns its Task at the first await; the caller
            // awaits that Task and gets the controller already set to indeterminate or to a
            // progress of 0.
            return OnUiThread(async () =>
            {
                var controller = await ((Window)mainWindow).ShowProgressAsync(title, message, isCancelable);
                if (isIndeterminate)
                    controller.SetIndeterminate();
                else
                    controller.SetProgress(0);
                return controller;
            });
        }

        public void ShowMessage(string message)
        {
            notifier?.Notify(message);
        }

        public Task<UserResponses> RequestUserResponse(string message, UserResponses allowedResponses)
        {
            if (mainWindow == null)
                return Task.FromResult(UserResponses.Cancel);
            // AskUser finishes inside Invoke, so the calling thread blocks until the user answers,
            // and the Task only wraps the answer.
            return Task.FromResult(OnUiThread(() => AskUser(message, allowedResponses)));
        }

        public bool ShowModalDialog(Type windowType, object viewModel)
        {
            // windowType needs a public parameterless constructor; a ShowDialog result of false or
            // null both give false.
            return mainWindow != null && OnUiThread(() =>
            {
                var window = (Window)Activator.CreateInstance(windowType);
                window.DataContext = viewModel;
                window.Owner = (Window)mainWindow;
                return window.ShowDialog() == true;
            });
        }

        public string ShowOpenFileDialog(string title, string filter)
        {
            // ShowFileDialog gives null when the user cancels, so the ?. yields a null path.
            return mainWindow == null ? null : OnUiThread(() => ShowFileDialog(new OpenFileDialog(), title, filter)?.FileName);
        }

        public string[] ShowOpenFilesDialog(string title, string filter)
        {
            return mainWindow == null ? null : OnUiThread(() => ShowFileDialog(new OpenFileDialog { Multiselect = true }, title, filter)?.FileNames);
        }

        public string ShowSaveFileDialog(string title, string filter)
        {
            return mainWindow == null ? null : OnUiThread(() => ShowFileDialog(new SaveFileDialog(), title, filter)?.FileName);
        }

        /// <summary>
        /// Lets the user choose a printer, then prints the layout made for the printable area.
        /// </summary>
        public void Print(Func<double, double, DocumentPaginator> layout, string description)
        {
            if (mainWindow != null)
                _ = OnUiThread(() => PrintDocument(layout, description));
        }

        private UserResponses AskUser(string message, UserResponses allowedResponses)
        {
            bool canCancel = allowedResponses.HasFlag(UserResponses.Cancel);
            MessageBoxResult result = MessageBox.Show((Window)mainWindow, message, "MostraLog",
                canCancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK, MessageBoxImage.Question);
            // Any result but OK maps to Cancel; of the allowed responses, only the Cancel flag
            // matters, and it only adds the Cancel button.
            return result == MessageBoxResult.OK ? UserResponses.Ok : UserResponses.Cancel;
        }

        private FileDialog ShowFileDialog(FileDialog dialog, string title, string filter)
        {
            dialog.Title = title;
            dialog.Filter = filter;
            // Owned by the main window, so the dialog is modal to it; the dialog is returned only
            // when the user confirmed.
            return dialog.ShowDialog((Window)mainWindow) == true ? dialog : null;
        }

        /// <summary>
        /// Runs on the UI thread; kept apart so that nothing of WPF's dispatching is needed before a window is registered.
        /// </summary>
        private T OnUiThread<T>(Func<T> function)
        {
            // Invoke runs the function at once when called on the UI thread and otherwise waits
            // until the dispatcher has run it.
            return dispatcher.Invoke(function);
        }

        private bool PrintDocument(Func<double, double, DocumentPaginator> layout, string description)
        {
            var printDialog = new PrintDialog();
            // Cancelling the printer choice returns false without a message.
            if (printDialog.ShowDialog() != true)
                return false;
            // The layout gets the printable width and height in device-independent units to size
            // its pages; a null layout or paginator shows the localized failure text instead of
            // printing.
            DocumentPaginator paginator = layout?.Invoke(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            if (paginator == null)
                ShowMessage(Localization.GetValue("stringFailedPrinting"));
            else
                printDialog.PrintDocument(paginator, description);
            return paginator != null;
        }
    }
}
