// Replacement of the unserved System.Windows.Interactivity library (Blend SDK): called members only, real work. A Behavior<T>
// is attached to an element (AssociatedObject, OnAttached, OnDetaching), from code or from XAML through the attached
// collection Interaction.Behaviors:
//   xmlns:i="http://schemas.microsoft.com/expression/2010/interactivity"
//   <ListBox><i:Interaction.Behaviors><b:ScrollIntoCenterOfViewForListBox/></i:Interaction.Behaviors></ListBox>
// Triggers and actions of the library are not here.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "System.Windows.Interactivity")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/expression/2010/interactivity", "i")]

namespace System.Windows.Interactivity
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows.Media.Animation;

    /// <summary>An object that can be attached to one DependencyObject at a time.</summary>
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }

        void Attach(DependencyObject dependencyObject);

        void Detach();
    }

    /// <summary>A behaviour: it is told when it is attached to an object and when it is detached from it.</summary>
    public abstract class Behavior : Animatable, IAttachedObject
    {
        private readonly Type associatedType;

        private DependencyObject associatedObject;

        internal Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        DependencyObject IAttachedObject.AssociatedObject => associatedObject;

        /// <summary>The object it is attached to, or null.</summary>
        protected DependencyObject AssociatedObject
        {
            get
            {
                ReadPreamble();
                return associatedObject;
            }
        }

        /// <summary>Attaches it (again to the same object: nothing). Throws when it is attached elsewhere or the type is wrong.</summary>
        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
            {
                return;
            }

            if (associatedObject != null)
            {
                throw new InvalidOperationException("A behavior can be attached to one object only; detach it first.");
            }

            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
            {
                throw new InvalidOperationException(
                    GetType().Name + " can be attached to a " + associatedType.Name + " only, not to a " + dependencyObject.GetType().Name + ".");
            }

            WritePreamble();
            associatedObject = dependencyObject;
            if (dependencyObject != null)
            {
                OnAttached();
            }
        }

        /// <summary>Detaches it (when not attached: nothing).</summary>
        public void Detach()
        {
            if (associatedObject == null)
            {
                return;
            }

            OnDetaching();
            WritePreamble();
            associatedObject = null;
        }

        /// <summary>Called after it was attached: AssociatedObject is set.</summary>
        protected virtual void OnAttached()
        {
        }

        /// <summary>Called before it is detached: AssociatedObject is still set.</summary>
        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    /// <summary>A behaviour for objects of type T.</summary>
    public abstract class Behavior<T> : Behavior
        where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        /// <summary>The object it is attached to, or null.</summary>
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviours of one object: a behaviour added is attached to it, one removed is detached.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>, IAttachedObject
    {
        private List<Behavior> attached = new List<Behavior>();

        private DependencyObject associatedObject;

        internal BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        public DependencyObject AssociatedObject => associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
            {
                return;
            }

            if (associatedObject != null)
            {
                throw new InvalidOperationException("A behavior collection can be attached to one object only.");
            }

            WritePreamble();
            associatedObject = dependencyObject;
            foreach (var behavior in this)
            {
                behavior.Attach(dependencyObject);
            }

            attached = this.ToList();
        }

        public void Detach()
        {
            foreach (var behavior in this)
            {
                behavior.Detach();
            }

            WritePreamble();
            associatedObject = null;
            attached = new List<Behavior>();
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (associatedObject == null)
            {
                return;
            }

            var now = this.ToList();
            foreach (var behavior in attached.Except(now))
            {
                behavior.Detach();
            }

            foreach (var behavior in now.Except(attached))
            {
                behavior.Attach(associatedObject);
            }

            attached = now;
        }
    }

    /// <summary>The attached behaviour collection (in XAML: i:Interaction.Behaviors).</summary>
    public static class Interaction
    {
        // Registered under another name so that XAML always goes through GetBehaviors, which makes the collection.
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors",
            typeof(BehaviorCollection),
            typeof(Interaction),
            new FrameworkPropertyMetadata(OnBehaviorsChanged));

        /// <summary>The behaviours attached to the object; the collection is made (empty) on first use.</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
            }

            return behaviors;
        }

        private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var oldBehaviors = (BehaviorCollection)e.OldValue;
            var newBehaviors = (BehaviorCollection)e.NewValue;
            if (oldBehaviors == newBehaviors)
            {
                return;
            }

            if (oldBehaviors != null && oldBehaviors.AssociatedObject != null)
            {
                oldBehaviors.Detach();
            }

            if (newBehaviors != null && obj != null)
            {
                if (newBehaviors.AssociatedObject != null)
                {
                    throw new InvalidOperationException("This behavior collection is attached to another object already.");
                }

                newBehaviors.Attach(obj);
            }
        }
    }
}
