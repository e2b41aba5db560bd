// Stands in for MahApps.Metro's ProgressDialogController: a small replacement written from the program's
// callers. It holds no WPF type, so it also works without a dialog (SetProgress etc. are only recorded).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        double progress = double.NaN;
        volatile bool isCancelable;

        /// <summary>Raised by the user's Cancel click.</summary>
        public event EventHandler Canceled;

        /// <summary>Set by the dialog: called from any thread after a state change.</summary>
        internal Action Changed;

        /// <summary>Set by the dialog: closes it.</summary>
        internal Func<Task> Closer;

        /// <summary>The progress 0..1, NaN while indeterminate.</summary>
        internal double Progress => Volatile.Read(ref progress);

        internal bool IsCancelable => isCancelable;

        public void SetProgress(double value)
        {
            Volatile.Write(ref progress, value);
            Changed?.Invoke();
        }

        public void SetIndeterminate() => SetProgress(double.NaN);

        public void SetCancelable(bool value)
        {
            isCancelable = value;
            Changed?.Invoke();
        }

        public Task CloseAsync() => Closer?.Invoke() ?? Task.CompletedTask;

        internal void OnCanceled() => Canceled?.Invoke(this, EventArgs.Empty);
    }
}
