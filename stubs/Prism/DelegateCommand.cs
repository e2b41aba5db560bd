// Stands in for Prism's Prism.Commands.DelegateCommand and DelegateCommand<T>: a small replacement
// written from the program's callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        readonly Func<object, Task> execute;
        readonly Func<object, bool> canExecute;
        readonly SynchronizationContext context = SynchronizationContext.Current;

        protected DelegateCommandBase(Func<object, Task> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>Raises CanExecuteChanged on the context captured at construction (directly if none).</summary>
        public void RaiseCanExecuteChanged()
        {
            if (context == null)
                OnCanExecuteChanged(null);
            else
                context.Post(OnCanExecuteChanged, null);
        }

        void OnCanExecuteChanged(object state) => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        protected bool CanExecuteCore(object parameter) => canExecute(parameter);

        protected Task ExecuteCore(object parameter) => execute(parameter);

        bool ICommand.CanExecute(object parameter) => canExecute(parameter);

        async void ICommand.Execute(object parameter) => await execute(parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        /// <summary>
        /// A null or omitted canExecuteMethod makes the command always executable in this stub,
        /// whereas Prism's constructors throw ArgumentNullException when either delegate is null.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null)
            : this(() => { executeMethod(); return Task.CompletedTask; }, canExecuteMethod)
        {
        }

        DelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
            : base(p => executeMethod(), p => canExecuteMethod == null || canExecuteMethod())
        {
        }

        public static DelegateCommand FromAsyncHandler(Func<Task> executeMethod, Func<bool> canExecuteMethod = null)
            => new DelegateCommand(executeMethod, canExecuteMethod);

        /// <summary>Runs the handler and returns its task.</summary>
        public Task Execute() => ExecuteCore(null);
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod)
            : this(p => { executeMethod(p); return Task.CompletedTask; }, null)
        {
        }

        DelegateCommand(Func<T, Task> executeMethod, Func<T, bool> canExecuteMethod)
            : base(p => executeMethod(Cast(p)), p => canExecuteMethod == null || canExecuteMethod(Cast(p)))
        {
        }

        public static DelegateCommand<T> FromAsyncHandler(Func<T, Task> executeMethod, Func<T, bool> canExecuteMethod = null)
            => new DelegateCommand<T>(executeMethod, canExecuteMethod);

        public bool CanExecute(T parameter) => CanExecuteCore(parameter);

        /// <summary>Runs the handler and returns its task.</summary>
        public Task Execute(T parameter) => ExecuteCore(parameter);

        /// <summary>
        /// A null parameter becomes default(T) for any T here, whereas Prism's
        /// DelegateCommand&lt;T&gt; constructor throws InvalidCastException when T is a value type
        /// that is not Nullable.
        /// </summary>
        static T Cast(object parameter) => parameter == null ? default(T) : (T)parameter;
    }
}
