// Stands in for System.Windows.Interactivity's Interaction.Behaviors and BehaviorCollection: a small
// replacement written from the program's callers.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Interactivity
{
    /// <summary>Attaches its behaviours to its owner while they are in it.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        DependencyObject owner;
        List<Behavior> attached = new List<Behavior>();

        public BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += (s, e) => Sync();
        }

        internal void SetOwner(DependencyObject value)
        {
            owner = value;
            Sync();
        }

        void Sync()
        {
            var current = owner == null ? new List<Behavior>() : this.ToList();
            foreach (var b in attached.Except(current))
                b.Detach();
            foreach (var b in current.Except(attached))
                b.Attach(owner);
            attached = current;
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static class Interaction
    {
        // Named apart from "Behaviors" so XAML goes through GetBehaviors and adds to the existing collection.
        static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction),
            new PropertyMetadata(null, (d, e) =>
            {
                (e.OldValue as BehaviorCollection)?.SetOwner(null);
                (e.NewValue as BehaviorCollection)?.SetOwner(d);
            }));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}
