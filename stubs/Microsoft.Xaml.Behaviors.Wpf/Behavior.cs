// Stand-in for the behaviours library (System.Windows.Interactivity): Behavior and Behavior<T>, a
// piece of logic attached to one element (AssociatedObject) through Interaction.Behaviors.
namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        internal DependencyObject AssociatedElement { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedElement = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedElement == null) return;
            OnDetaching();
            AssociatedElement = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject => (T)AssociatedElement;
    }
}
