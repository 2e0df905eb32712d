using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaTra.Utils;
using ManagedInterfaces;

namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// The root of a command menu: its related items come from <see cref="RelatedItemsSource"/>, and
  /// every change of them is passed down to all sub items.
  /// </summary>
  public class CommandMenu : CommandMenuItem {
    private readonly List<KeyBinding> shortcuts = new List<KeyBinding>();
    private UIElement shortcutOwner;

    public static readonly DependencyProperty RelatedItemsSourceProperty =
        DependencyProperty.Register("RelatedItemsSource", typeof(IEnumerable), typeof(CommandMenu), new PropertyMetadata(null, OnRelatedItemsSourceChanged));

    public static readonly DependencyProperty ShortcutTargetProperty =
        DependencyProperty.Register("ShortcutTarget", typeof(UIElement), typeof(CommandMenu), new PropertyMetadata(null, (d, e) => (d as CommandMenu).ResetShortcuts()));

    /// <summary>
    /// Gets or sets the items the menu works on, e.g. the selected items of a list.
    /// </summary>
    public IEnumerable RelatedItemsSource {
      get {
        return (IEnumerable)GetValue(RelatedItemsSourceProperty);
      }
      set {
        SetValue(RelatedItemsSourceProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the element that gets a key binding for each item with a key gesture as
    /// <see cref="CommandMenuItem.InputGestureDisplayString"/>.
    /// </summary>
    public UIElement ShortcutTarget {
      get {
        return (UIElement)GetValue(ShortcutTargetProperty);
      }
      set {
        SetValue(ShortcutTargetProperty, value);
      }
    }

    protected override List<object> InitialRelatedItems {
      get {
        return RelatedItemsSource?.Cast<object>().ToList() ?? new List<object>();
      }
    }

    private static void OnRelatedItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      var menu = d as CommandMenu;
      if (e.OldValue is INotifyCollectionChanged oldItems) {
        oldItems.CollectionChanged -= menu.RelatedItemsSource_CollectionChanged;
      }
      if (e.NewValue is INotifyCollectionChanged newItems) {
        newItems.CollectionChanged += menu.RelatedItemsSource_CollectionChanged;
      }
      menu.ResetRelatedItems();
    }

    private void RelatedItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
      ResetRelatedItems();
    }

    protected override void OnRelatedItemsChanged() {
      base.OnRelatedItemsChanged();

      // Parents come before their children here, so each child filters its parent's new list.
      foreach (var child in AllChildren) {
        child.ResetRelatedItems();
      }
      RefreshViews();
    }

    protected override void OnLoaded() {
      base.OnLoaded();
      ResetRelatedItems();
    }

    /// <summary>
    /// Closes the sub menu and the context menu that holds the menu, if any.
    /// </summary>
    public void HideFlyout() {
      IsSubmenuOpen = false;
      var contextMenu = GUIUtils.FindAncestor<ContextMenu>(this);
      if (contextMenu != null) {
        contextMenu.IsOpen = false;
      }
    }

    protected override void OnInitialized(EventArgs e) {
      base.OnInitialized(e);
      // A ShortcutTarget set in markup comes before the sub items, so the bindings are made again
      // once they are all there.
      ResetShortcuts();
    }

    private void ResetShortcuts() {
      shortcuts.ForEach(binding => shortcutOwner.InputBindings.Remove(binding));
      shortcuts.Clear();
      shortcutOwner = ShortcutTarget;
      if (shortcutOwner == null) {
        return;
      }

      var converter = new KeyGestureConverter();
      foreach (var item in AllChildren.Where(i => !string.IsNullOrEmpty(i.InputGestureDisplayString))) {
        KeyGesture gesture;
        try {
          gesture = (KeyGesture)converter.ConvertFromInvariantString(item.InputGestureDisplayString);
        }
        catch (Exception) {
          // Display text that is no key gesture gets no binding.
          continue;
        }

        // The command is fetched at key time, since the item wraps its command when it loads.
        var binding = new KeyBinding(new RelayCommand(() => {
          var command = item.GetCommand();
          if (command.CanExecute(null)) {
            command.Execute(null);
          }
        }), gesture);
        shortcuts.Add(binding);
        shortcutOwner.InputBindings.Add(binding);
      }
    }
  }
}
