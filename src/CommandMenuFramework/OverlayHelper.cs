/*
 * Lets a host attach two things to any element for command menus shown over it: a visibility flag
 * and the list of adorners used as wrappers. The list's last visible adorner is exposed for the
 * host to pick.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// Attached properties for command menus that a host shows over elements through adorners.
  /// </summary>
  public static class OverlayHelper {
    /// <summary>
    /// Defaults to true, so an element shows its overlay unless this is set to false.
    /// </summary>
    public static readonly DependencyProperty IsOverlayVisibleProperty =
        DependencyProperty.RegisterAttached("IsOverlayVisible", typeof(bool), typeof(OverlayHelper), new PropertyMetadata(true));

    public static bool GetIsOverlayVisible(DependencyObject obj) {
      return (bool)obj.GetValue(IsOverlayVisibleProperty);
    }

    public static void SetIsOverlayVisible(DependencyObject obj, bool value) {
      obj.SetValue(IsOverlayVisibleProperty, value);
    }

    public static readonly DependencyProperty CommandMenuWrappersProperty =
        DependencyProperty.RegisterAttached("CommandMenuWrappers", typeof(CommandMenuWrappers), typeof(OverlayHelper));

    public static CommandMenuWrappers GetCommandMenuWrappers(DependencyObject obj) {
      return (CommandMenuWrappers)obj.GetValue(CommandMenuWrappersProperty);
    }

    public static void SetCommandMenuWrappers(DependencyObject obj, CommandMenuWrappers value) {
      obj.SetValue(CommandMenuWrappersProperty, value);
    }
  }

  /// <summary>
  /// The adorners through which a host shows a command menu over elements.
  /// </summary>
  public class CommandMenuWrappers : List<Adorner> {
    public Adorner LastVisibleWrapper {
      get {
        // Later entries win over earlier ones; null when the list is empty or none is visible.
        return this.LastOrDefault(w => w.IsVisible);
      }
    }
  }
}
