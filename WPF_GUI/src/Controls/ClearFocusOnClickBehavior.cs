/*
 * Attaches a mouse-down handler that makes the clicked element the focused element of its focus
 * scope, so clicking it takes logical focus.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace WPF_GUI.Controls
{
  public class ClearFocusOnClickBehavior : Behavior<FrameworkElement>
  {
    protected override void OnAttached()
    {
      AssociatedObject.MouseDown += (sender, args) =>
      {
        DependencyObject scope = FocusManager.GetFocusScope((FrameworkElement)sender);
        FocusManager.SetFocusedElement( scope, sender as IInputElement);
      };
      base.OnAttached();
    }
  }
}
