// Stands in for System.Windows.Interactivity's Behavior and Behavior<T>: a small replacement written from
// the program's callers.
using System.Collections.Generic;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    /// <summary>
    /// A Freezable, so inside a BehaviorCollection it gets its owner's inheritance context and its bindings
    /// see the owner's DataContext.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        // Property changes seen while detached; replayed on Attach so callbacks always find the owner.
        readonly List<DependencyPropertyChangedEventArgs> held = new List<DependencyPropertyChangedEventArgs>();

        internal Behavior()
        {
        }

        internal abstract DependencyObject AssociatedObjectCore { get; set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObjectCore = dependencyObject;
            foreach (var e in held.ToArray())
                base.OnPropertyChanged(e);
            held.Clear();
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObjectCore = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (AssociatedObjectCore == null)
                held.Add(e);
            else
                base.OnPropertyChanged(e);
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public T AssociatedObject { get; private set; }

        internal override DependencyObject AssociatedObjectCore
        {
            get => AssociatedObject;
            set => AssociatedObject = (T)value;
        }
    }
}
