// Stand-in for the Behavior<T> of System.Windows.Interactivity, which no package registry here
// serves: a behaviour attached to an element keeps it as AssociatedObject and runs OnAttached.
namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }
    }
}
