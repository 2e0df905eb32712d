using GalaSoft.MvvmLight.Messaging;
using ManagedInterfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelsaTra.GarmeRix.CommandMenuFramework {
  /// <summary>
  /// Represents a menu item, e.g. a command in the menu or a sub menu containing further menu items.
  /// </summary>
  [TemplatePart(Name = "PART_Help", Type = typeof(Control))]
  [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
  public class CommandMenuItem : MenuItem, INotifyPropertyChanged {
    #region Fields

    /// <summary>
    /// Created on first access; all three views wrap the same ItemsForViews collection.
    /// </summary>
    private ListCollectionView defaultView;
    private ListCollectionView firstSectionView;
    private ListCollectionView inlineView;

    private readonly ItemFilterWrapper filterWrapper;

    private bool storeAllRelatedItems;
    private bool allRelatedItemsAreStored;

    #endregion Fields

    #region Dependency properties

    /// <summary>
    /// Identifies the <see cref="CommandType"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty CommandTypeProperty =
        DependencyProperty.Register("CommandType", typeof(CommandTypes), typeof(CommandMenuItem), RefreshPropertyMetadata(CommandTypes.Default));

    /// <summary>
    /// Identifies the <see cref="AdditionalStuff"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty AdditionalStuffProperty =
        DependencyProperty.Register("AdditionalStuff", typeof(object), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="Info"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty InfoProperty =
        DependencyProperty.Register("Info", typeof(object), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="Group"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty GroupProperty =
        DependencyProperty.Register("Group", typeof(object), typeof(CommandMenuItem), RefreshPropertyMetadata());

    /// <summary>
    /// Identifies the <see cref="ItemFilter"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemFilterProperty =
        DependencyProperty.Register("ItemFilter", typeof(IItemFilter), typeof(CommandMenuItem), ResetPropertyMetadata());

    /// <summary>
    /// Identifies the <see cref="ItemType"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemTypeProperty =
        DependencyProperty.Register("ItemType", typeof(Type), typeof(CommandMenuItem), ResetPropertyMetadata());

    /// <summary>
    /// Identifies the <see cref="ItemFilterBindingPath"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemFilterBindingPathProperty =
        DependencyProperty.Register("ItemFilterBindingPath", typeof(PropertyPath), typeof(CommandMenuItem), ResetPropertyMetadata());

    /// <summary>
    /// Identifies the <see cref="ItemFilterBindingConverter"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemFilterBindingConverterProperty =
        DependencyProperty.Register("ItemFilterBindingConverter", typeof(IValueConverter), typeof(CommandMenuItem), ResetPropertyMetadata());

    /// <summary>
    /// Identifies the <see cref="IconBrush"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IconBrushProperty =
        DependencyProperty.Register("IconBrush", typeof(Brush), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="IconWidth"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IconWidthProperty =
        DependencyProperty.Register("IconWidth", typeof(double), typeof(CommandMenuItem), new PropertyMetadata(double.NaN));

    /// <summary>
    /// Identifies the <see cref="IconHeight"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IconHeightProperty =
        DependencyProperty.Register("IconHeight", typeof(double), typeof(CommandMenuItem), new PropertyMetadata(double.NaN));

    /// <summary>
    /// Identifies the <see cref="FilterMode"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty FilterModeProperty =
        DependencyProperty.Register("FilterMode", typeof(FilterModes), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="IsItemVisible"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsItemVisibleProperty =
        DependencyProperty.Register("IsItemVisible", typeof(bool), typeof(CommandMenuItem), ResetPropertyMetadata(true));

    /// <summary>
    /// Identifies the <see cref="IsItemVisibleOnlyOnSelection"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsItemVisibleOnlyOnSelectionProperty =
        DependencyProperty.Register("IsItemVisibleOnlyOnSelection", typeof(bool), typeof(CommandMenuItem), ResetPropertyMetadata(false));


    /// <summary>
    /// Identifies the <see cref="HeaderStringFormatSingleItem"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HeaderStringFormatSingleItemProperty =
        DependencyProperty.Register("HeaderStringFormatSingleItem", typeof(string), typeof(CommandMenuItem), new PropertyMetadata(null, (d, e) => {
          (d as CommandMenuItem).OnRelatedItemsChanged();
        }));

    /// <summary>
    /// Identifies the <see cref="HeaderStringFormatMultiItems"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HeaderStringFormatMultiItemsProperty =
        DependencyProperty.Register("HeaderStringFormatMultiItems", typeof(string), typeof(CommandMenuItem), new PropertyMetadata(null, (d, e) => {
          (d as CommandMenuItem).OnRelatedItemsChanged();
        }));

    /// <summary>
    /// Identifies the <see cref="InputGestureDisplayString"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty InputGestureDisplayStringProperty =
        DependencyProperty.Register("InputGestureDisplayString", typeof(string), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="HelpSection"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HelpSectionProperty =
        DependencyProperty.Register("HelpSection", typeof(string), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="HelpButtonClick"/> attached routed event.
    /// </summary>
    public static readonly RoutedEvent HelpButtonClickEvent =
      EventManager.RegisterRoutedEvent("HelpButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CommandMenuItem));


    /// <summary>
    /// Identifies the <see cref="HasChildren"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HasChildrenProperty =
        DependencyProperty.Register("HasChildren", typeof(bool), typeof(CommandMenuItem));

    /// <summary>
    /// Identifies the <see cref="HasVisibleChildren"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HasVisibleChildrenProperty =
        DependencyProperty.Register("HasVisibleChildren", typeof(bool), typeof(CommandMenuItem));

    #endregion Dependency properties

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    static CommandMenuItem() {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(CommandMenuItem), new FrameworkPropertyMetadata(typeof(CommandMenuItem)));
    }

    #region Constructor

    public CommandMenuItem() {
      filterWrapper = new ItemFilterWrapper(this);

      Loaded += (s, e) => OnLoaded();
    }

    #endregion Constructor

    #region Properties (general)

    /// <summary>
    /// Gets the parent menu item or <c>null</c> if the menu item has no parent menu item.
    /// </summary>
    public CommandMenuItem ParentItem {
      get {
        // Walks logical parents, skipping non-menu elements in between. It stops with null at the
        // first parent that is not a FrameworkElement.
        var element = Parent as FrameworkElement;

        while (element != null && !(element is CommandMenuItem)) {
          element = element.Parent as FrameworkElement;
        }

        return element as CommandMenuItem;
      }
    }

    /// <summary>
    /// Gets the parent command menu from which the menu item hierarchy roots.
    /// </summary>
    public CommandMenu CommandMenu {
      get {
        // The root CommandMenu is itself a CommandMenuItem. Null when the item is not attached
        // under one.
        return (this as CommandMenu) ?? ParentItem?.CommandMenu;
      }
    }

    /// <summary>
    /// Gets the sub menu items of this menu item.
    /// </summary>
    public virtual IEnumerable<CommandMenuItem> Children {
      get {
        return this.Items.OfType<CommandMenuItem>();
      }
    }

    /// <summary>
    /// Gets all sub menu items of this menu item and their sub items.
    /// </summary>
    public IEnumerable<CommandMenuItem> AllChildren {
      get {
        // Lazy depth-first order: each child is followed by all of its descendants before the next
        // sibling.
        foreach (var child in Children) {
          yield return child;

          foreach (var c in child.AllChildren) {
            yield return c;
          }
        }
      }
    }

    /// <summary>
    /// Gets the related items of the menu item.
    /// </summary>
    public List<object> RelatedItems {
      get {
        return relatedItems;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the menu item has related items.
    /// </summary>
    public bool HasRelatedItems {
      get {
        return relatedItems.Count > 0;
      }
    }

    /// <summary>
    /// Gets the first item from <see cref="RelatedItems" />.
    /// </summary>
    public object FirstRelatedItem {
      get {
        return RelatedItems.FirstOrDefault();
      }
    }

    /// <summary>
    /// Gets the first, unfiltered(!) related items.
    /// </summary>
    protected virtual List<object> InitialRelatedItems {
      get {
        // A sub item starts from its parent's filtered list; without a parent the list is empty. A
        // root type overrides this.
        return ParentItem?.relatedItems ?? new List<object>();
      }
    }

    /// <summary>
    /// Gets a value indicating whether <see cref="ResetRelatedItems" /> was invoked to fill the <see cref="RelatedItems" />.
    /// </summary>
    internal bool WereRelatedItemsSet {
      get;
      private set;
    }


    /// <summary>
    /// Resets the <see cref="RelatedItems" /> as if the last click was on this menu item.
    /// </summary>
    internal void ResetRelatedItemsFull() {
      // A complete list needs no recomputation. Otherwise the reset is rerun with truncation
      // disabled, so a click or command always sees every passing item.
      if (allRelatedItemsAreStored) return;

      // This flag is true only for the duration of this call. OnFilterRelatedItems reads it to
      // skip the five-item shortcut.
      storeAllRelatedItems = true;
      ResetRelatedItems();
      storeAllRelatedItems = false;
    }

    /// <summary>
    /// Resets the <see cref="RelatedItems" />.
    /// </summary>
    public void ResetRelatedItems() {

      // An empty parent list may only mean the parent has not been computed yet. The parent is
      // reset first and InitialRelatedItems is read again afterwards, so the recursion climbs
      // until an ancestor is already set or the root is reached.
      if (InitialRelatedItems.Count == 0) {
        // My parent has no related items:
        // because reset from outside has no effect within <C>InitialRelatedItems</C>, related items must be reset from parents.
        var p = ParentItem;
        if (p != null && !p.WereRelatedItemsSet) {
          p.ResetRelatedItems();
        }
      }

      relatedItems = OnFilterRelatedItems(InitialRelatedItems);
      WereRelatedItemsSet = true;

      // OnRelatedItemsChanged sets HeaderStringFormat, a dependency property bound to this item's
      // thread. Off that thread the update is queued, so listeners are notified later than the
      // list changes.
      if (Dispatcher.CheckAccess()) {
        OnRelatedItemsChanged();
      }
      else {
        Dispatcher.BeginInvoke((Action)OnRelatedItemsChanged);
      }
    }

    /// <summary>
    /// Is called when the <see cref="RelatedItems" /> are reset initially.
    /// </summary>
    /// <param name="items">The raw, unfiltered items.</param>
    /// <returns>The filtered items that should become <C>RelatedItems</C>.</returns>
    protected virtual List<object> OnFilterRelatedItems(List<object> items) {
      // Marks the result as complete up front. Only the truncating branch below clears it, so the
      // empty result and the default result count as complete.
      allRelatedItemsAreStored = true;

      var r = new List<object>();
      if (!filterWrapper.PassItems(items)) {
        return r;
      }

      if (filterWrapper.IsDefaultForItem) {
        // Returns the input list itself, so this item holds the same list instance as its parent's
        // related items.
        return items;
      }

      // With more than ten raw items, no sub items and no full request, only the first five
      // passing items are kept. This is enough to decide visibility and single versus multiple,
      // because a kept count of one means exactly one item passed. Example: 40 selected items, of
      // which 30 pass, keeps 5 and marks the list as partial.
      if (items.Count > 10 && !storeAllRelatedItems && !Children.Any()) {
        // Only .Count is required → provide first and stop with loop
        allRelatedItemsAreStored = false;
        return items.Where(filterWrapper.PassItem).Take(5).ToList();
      }

      // Needs whole list for existing children → iterate through all
      return items.Where(filterWrapper.PassItem).ToList();
    }

    /// <summary>
    /// Is called after the <see cref="RelatedItems" /> have changed.
    /// </summary>
    protected virtual void OnRelatedItemsChanged() {
      // The single-item format applies only to exactly one item. Any other count, zero included,
      // takes the multi format when one is set. If neither format is set, HeaderStringFormat keeps
      // its value.
      if (relatedItems.Count == 1 && HeaderStringFormatSingleItem != null) {
        HeaderStringFormat = HeaderStringFormatSingleItem;
      }
        else if (HeaderStringFormatMultiItems != null) {
        HeaderStringFormat = HeaderStringFormatMultiItems;
      }

      OnPropertyChanged(nameof(RelatedItems));
      OnPropertyChanged(nameof(FirstRelatedItem));
      OnPropertyChanged(nameof(HasRelatedItems));
    }

    /// <summary>
    /// Invalidates the <see cref="RelatedItems" />.
    /// </summary>
    internal void ClearRelatedItems() {
      // Empties the list in place, so any item holding the same list instance sees it emptied too.
      relatedItems.Clear();

      // With this false, the next child reset walks up and recomputes this item first.
      WereRelatedItemsSet = false;

      this.Items.OfType<CommandMenuItem>().ForEach(i => i.ClearRelatedItems());
    }

    #endregion Properties (general)

    #region Dependency property meta data

    protected static PropertyMetadata RefreshPropertyMetadata(object defaultValue = null) {
      return new PropertyMetadata(defaultValue, (d, e) => {
        var self = (d as CommandMenuItem);
        // Views are created on first access. Before loading, the change is skipped and
        // RefreshViews does the work later.
        if (self.IsLoaded) {
          self.RefreshViews();
        }
      });
    }

    protected static PropertyMetadata ResetPropertyMetadata(object defaultValue = null) {
      return new PropertyMetadata(defaultValue, (d, e) => {
        var self = (d as CommandMenuItem);
        // Also recomputes before loading once the list has been filled, so the filter change is
        // not lost.
        if (self.IsLoaded || self.WereRelatedItemsSet) {
          self.ResetRelatedItems();
        }
      });
    }

    #endregion Dependency property meta data

    #region Properties (dependency properties)

    /// <summary>
    /// Gets or sets the <see cref="CommandTypes" />.
    /// </summary>
    public CommandTypes CommandType {
      get {
        return (CommandTypes)GetValue(CommandTypeProperty);
      }
      set {
        SetValue(CommandTypeProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets any object which is not evaluated by the command menu but is included for consumer purposes.
    /// </summary>
    public object AdditionalStuff {
      get {
        return GetValue(AdditionalStuffProperty);
      }
      set {
        SetValue(AdditionalStuffProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets some info text, set via styling.
    /// </summary>
    public object Info {
      get {
        return GetValue(InfoProperty);
      }
      set {
        SetValue(InfoProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the group object.
    /// </summary>
    public object Group {
      get {
        return GetValue(GroupProperty);
      }
      set {
        SetValue(GroupProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the filter object, which must pass all related items in order to show this menu item.
    /// </summary>
    public IItemFilter ItemFilter {
      get {
        return (IItemFilter)GetValue(ItemFilterProperty);
      }
      set {
        SetValue(ItemFilterProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the type (or base type) a related item must have for this menu item to show.
    /// </summary>
    public Type ItemType {
      get {
        return (Type)GetValue(ItemTypeProperty);
      }
      set {
        SetValue(ItemTypeProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the binding for any related item, which shows this menu item if binding results to <c>true</c>.
    /// </summary>
    public PropertyPath ItemFilterBindingPath {
      get {
        return (PropertyPath)GetValue(ItemFilterBindingPathProperty);
      }
      set {
        SetValue(ItemFilterBindingPathProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets a custom binding converter for <see cref="ItemFilterBindingPath" /> if the binding result must be converted first.
    /// </summary>
    public IValueConverter ItemFilterBindingConverter {
      get {
        return (IValueConverter)GetValue(ItemFilterBindingConverterProperty);
      }
      set {
        SetValue(ItemFilterBindingConverterProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the icon brush.
    /// </summary>
    public Brush IconBrush {
      get {
        return (Brush)GetValue(IconBrushProperty);
      }
      set {
        SetValue(IconBrushProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the width of the icon.
    /// </summary>
    public double IconWidth {
      get {
        return (double)GetValue(IconWidthProperty);
      }
      set {
        SetValue(IconWidthProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the height of the icon.
    /// </summary>
    public double IconHeight {
      get {
        return (double)GetValue(IconHeightProperty);
      }
      set {
        SetValue(IconHeightProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the filter mode.
    /// </summary>
    public FilterModes FilterMode {
      get {
        return (FilterModes)GetValue(FilterModeProperty);
      }
      set {
        SetValue(FilterModeProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets whether <see cref="FilterMode" /> shall be <see cref="FilterModes.Any" />.
    /// </summary>
    public bool IsMultiSelectionAllowed {
      get {
        // True only for Any. Setting false selects Single, never Multiple.
        return this.FilterMode == FilterModes.Any;
      }
      set {
        if (value) {
          this.FilterMode = FilterModes.Any;
        }
        else {
          this.FilterMode = FilterModes.Single;
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the command item is visible, regardless of related items.
    /// </summary>
    public bool IsItemVisible {
      get {
        return (bool)GetValue(IsItemVisibleProperty);
      }
      set {
        SetValue(IsItemVisibleProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the command item is only visible if its associated UI element is selected too.
    /// </summary>
    public bool IsItemVisibleOnlyOnSelection {
      get {
        return (bool)GetValue(IsItemVisibleOnlyOnSelectionProperty);
      }
      set {
        SetValue(IsItemVisibleOnlyOnSelectionProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the string format for the header string only if there is only one related item.
    /// </summary>
    public string HeaderStringFormatSingleItem {
      get {
        return (string)GetValue(HeaderStringFormatSingleItemProperty);
      }
      set {
        SetValue(HeaderStringFormatSingleItemProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the string format for the header string only if there are multiple related items.
    /// </summary>
    public string HeaderStringFormatMultiItems {
      get {
        return (string)GetValue(HeaderStringFormatMultiItemsProperty);
      }
      set {
        SetValue(HeaderStringFormatMultiItemsProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the input gesture display string.
    /// </summary>
    public string InputGestureDisplayString {
      get {
        return (string)GetValue(InputGestureDisplayStringProperty);
      }
      set {
        SetValue(InputGestureDisplayStringProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the resource key for the help text that is be shown alongside with this menu entry.
    /// </summary>
    public string HelpSection {
      get {
        return (string)GetValue(HelpSectionProperty);
      }
      set {
        SetValue(HelpSectionProperty, value);
      }
    }

    /// <summary>
    /// Occurs when the help button of the menu item was clicked.
    /// </summary>
    public event RoutedEventHandler HelpButtonClick {
      add {
        AddHandler(HelpButtonClickEvent, value);
      }
      remove {
        RemoveHandler(HelpButtonClickEvent, value);
      }
    }


    /// <summary>
    /// Gets a value indicating whether the menu item has sub menu items that are not inline items.
    /// </summary>
    public bool HasChildren {
      get {
        return (bool)GetValue(HasChildrenProperty);
      }
      protected set {
        SetValue(HasChildrenProperty, value);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the menu item has visible sub menu items.
    /// </summary>
    public bool HasVisibleChildren {
      get {
        return (bool)GetValue(HasVisibleChildrenProperty);
      }
      protected set {
        SetValue(HasVisibleChildrenProperty, value);
      }
    }

    #endregion Properties (dependency properties)

    #region Properties (data views)

    /// <summary>
    /// Gets the collection used for generating the content.
    /// </summary>
    protected virtual IList ItemsForViews {
      get {
        return Items;
      }
    }

    /// <summary>
    /// Gets the default view.
    /// </summary>
    public ListCollectionView DefaultView {
      get {
        if (defaultView == null) {
          defaultView = new ListCollectionView(ItemsForViews) {
            Filter = PassDefaultView
          };

          // Only the root groups its default view by Group.
          if (this is CommandMenu) {
            defaultView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
          }
        }
        return defaultView;
      }
    }

    private bool PassDefaultView(object o) {
      if (o is CommandMenuItem item) {
        // Items flagged FirstSection or Inline, overlay items and items without related items are
        // shown in other places or not at all. Anything that is not a CommandMenuItem, such as a
        // separator, always passes.
        return !item.CommandType.HasFlag(CommandTypes.FirstSection)
          && !item.CommandType.HasFlag(CommandTypes.Inline)
          && item.CommandType != CommandTypes.Overlay
          && item.CommandType != CommandTypes.OverlayWithLimit
          && item.HasRelatedItems;
      }
      return true;
    }

    /// <summary>
    /// Gets the first section view.
    /// </summary>
    public ListCollectionView FirstSectionView {
      get {
        if (firstSectionView == null) {
          firstSectionView = new ListCollectionView(ItemsForViews) {
            Filter = o => o is CommandMenuItem && (o as CommandMenuItem).CommandType.HasFlag(CommandTypes.FirstSection) && (o as CommandMenuItem).HasRelatedItems,
            CustomSort = new FirstSectionComparer()
          };
        }
        return firstSectionView;
      }
    }

    /// <summary>
    /// Gets the inline view.
    /// </summary>
    public ListCollectionView InlineView {
      get {
        if (inlineView == null) {
          // Takes every item flagged Inline, which PassDefaultView excludes, but for those flagged
          // FirstSection too, which the first section view shows.
          inlineView = new ListCollectionView(ItemsForViews) { Filter = o => (o as CommandMenuItem)?.CommandType.HasFlag(CommandTypes.Inline) == true && !(o as CommandMenuItem).CommandType.HasFlag(CommandTypes.FirstSection) && (o as CommandMenuItem).HasRelatedItems };
        }
        return inlineView;
      }
    }

    private int visibleItemsCount;
    public int VisibleItemsCount {
      get {
        return visibleItemsCount;
      }
      protected set {
        visibleItemsCount = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Determines whether the container is visible regarding its overlay properties.
    /// </summary>
    /// <param name="container">The container.</param>
    /// <returns><c>true</c> if container is visible, <c>false</c> otherwise.</returns>
    protected internal virtual bool PassItemContainer(FrameworkElement container) {
      if (container == null) return false;
      if (!OverlayHelper.GetIsOverlayVisible(container)) return false;

      // Non-list containers pass when the overlay is visible. A ListBoxItem must also be selected,
      // but only if IsItemVisibleOnlyOnSelection is set.
      return !(container is ListBoxItem listBoxItem) || (!IsItemVisibleOnlyOnSelection || listBoxItem.IsSelected);
    }

    /// <summary>
    /// Determines whether the item is visible by circumstances and its related items.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns><c>true</c> if item passes, <c>false</c> otherwise.</returns>
    protected internal virtual bool PassItem(object item) {
      return filterWrapper.PassItem(item);
    }

    /// <summary>
    /// Refreshes the views.
    /// </summary>
    public virtual void RefreshViews() {
      // Children refresh first, so their HasChildren and HasVisibleChildren are current when this
      // item reads them below.
      Children.ToList().ForEach(c => c.RefreshViews());

      DefaultView.Refresh();
      FirstSectionView.Refresh();
      InlineView.Refresh();

      OnPropertyChanged("DefaultView");
      OnPropertyChanged("FirstSectionView");
      OnPropertyChanged("InlineView");

      // Counts every sub item with related items, whichever view shows it.
      VisibleItemsCount = ItemsForViews.OfType<CommandMenuItem>().Count(i => i.HasRelatedItems);
      // Any MenuItem counts as a child except CommandMenuItems flagged Inline, so plain MenuItems
      // count too.
      HasChildren = this.Items.OfType<MenuItem>().Except(Children.Where(c => c.CommandType.HasFlag(CommandTypes.Inline))).Any();
      // A sub menu counts as visible only if it is a leaf or itself has visible children. Plain
      // MenuItems count whenever they are visible.
      HasVisibleChildren = HasChildren && (DefaultView.OfType<CommandMenuItem>().Any(c => c.Visibility == Visibility.Visible && (!c.HasChildren || c.HasVisibleChildren))
                                           || this.Items.OfType<MenuItem>().Except(Children).Any(c => c.Visibility == Visibility.Visible));
      OnPropertyChanged("CommandMenu");
    }


    #endregion Properties (data views)

    #region Methods

    /// <summary>
    /// Notifies a property changed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
      var handler = PropertyChanged;
      if (handler != null) {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    internal void RaiseOnClick() {
      OnClick();
    }

    protected override void OnClick() {
      // Fills the complete list before base.OnClick runs the command. Hiding the flyout and
      // recomputing are deferred to Background priority, so they happen after the command has used
      // the full list.
      ResetRelatedItemsFull();

      base.OnClick();

      Dispatcher.BeginInvoke((Action)(() => {
        CommandMenu?.HideFlyout();
        CommandMenu?.ResetRelatedItems();
      }), DispatcherPriority.Background);

      // Sent synchronously, so receivers see fromShortcut while it is still set by
      // ExecuteFromShortcut.
      Messenger.Default.Send(new ClickInfo(this, fromShortcut));
    }

    protected virtual void OnLoaded() {
      // Loaded can fire more than once. The WrapperCommand check keeps the command from being
      // wrapped twice.
      if (Parent is CommandMenuItemMultiStates) {
        // Wrapping is already handled by <C>CommandMenuItemMultiStates</C>
        return;
      }
      if (Command != null && !(Command is WrapperCommand)) {
        var command = Command;
        Command = new WrapperCommand(command, this);
      }
    }

    internal virtual ICommand GetCommand() {
      // Items without a Command get one that simulates a click from a shortcut.
      return Command ?? new RelayCommand(ExecuteFromShortcut);
    }

    private void ExecuteFromShortcut() {
      // Set only while OnClick runs, so ClickInfo reports a shortcut. The finally block clears it
      // even if the click throws.
      fromShortcut = true;
      try {
        this.OnClick();
      }
      finally {
        fromShortcut = false;
      }
    }

    #endregion Methods

    #region Properties

    public Popup Popup { get; private set; }

    public override void OnApplyTemplate() {
      base.OnApplyTemplate();

      var helpControl = Template.FindName("PART_Help", this) as Control;
      // Both template parts are optional; a template without them simply lacks help and popup
      // handling.
      if (helpControl != null) {
        helpControl.MouseLeftButtonUp += HelpControl_MouseLeftButtonUp;
      }

      var popup = Template.FindName("PART_Popup", this) as Popup;
      if (popup != null) {
        this.Popup = popup;
        popup.Opened += Popup_Opened;
      }
    }

    private bool fromShortcut;

    private List<object> relatedItems = new List<object>();

    #endregion Properties

    #region Events
    #pragma warning disable 618, 1591
    #region HelpButtonClick

    void HelpControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      var args = new RoutedEventArgs(HelpButtonClickEvent);
      RaiseEvent(args);
      // Handled, so the mouse-up does not reach the menu item's own mouse-up handling and also
      // click it.
      e.Handled = true;
    }

    #endregion HelpButtonClick

    #region SubmenuOpened

    void Popup_Opened(object sender, EventArgs e) {
      // Forwards the template popup opening as SubmenuOpened for listeners of this item.
      RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent));
    }

    #endregion SubmenuOpened

    #endregion Events
    #pragma warning restore 618, 1591

    #region Special classes

    /// <summary>
    /// Provides convenient access to all dependency properties <see cref="CommandMenuItem" /> that are involved in filtering a related item.
    /// </summary>
    private class ItemFilterWrapper {

      public ItemFilterWrapper(CommandMenuItem commandMenuItem) {
        this.commandMenuItem = commandMenuItem;

        // Caches the values present at construction; PassItems refreshes them before each
        // filtering pass.
        CacheDependencyProperties();
      }

      private readonly CommandMenuItem commandMenuItem;
      private Type itemType;
      private IItemFilter itemFilter;
      private PropertyPath itemFilterBindingPath;
      private IValueConverter itemFilterBindingConverter;

      /// <summary>
      /// Gets a value indicating whether it uses default filter configuration (not set at all in XAML).
      /// </summary>
      public bool IsDefaultForItem {
        get {
          return itemType == null
              && itemFilter == null
              && itemFilterBindingPath == null
              && itemFilterBindingConverter == null;
        }
      }

      /// <summary>
      /// Determines whether the related items pass the filter itself (not related with <c>FilterMode</c>).
      /// </summary>
      /// <param name="relatedItems">The related items.</param>
      /// <returns><c>true</c> if all related items pass, <c>false</c> otherwise.</returns>
      public bool PassItems(List<object> relatedItems) {
        // Properties may have changed since the last call, so they are read again here. PassItem
        // works on the values cached by the most recent PassItems call.
        CacheDependencyProperties();
        return commandMenuItem.IsItemVisible
          && PassSelection()
          && PassFilterMode(relatedItems.Count)
          && (itemFilter?.PassRelatedItems(relatedItems) ?? true);
      }

      private void CacheDependencyProperties() {
        itemType = commandMenuItem.ItemType;
        itemFilter = commandMenuItem.ItemFilter;
        itemFilterBindingPath = commandMenuItem.ItemFilterBindingPath;
        itemFilterBindingConverter = commandMenuItem.ItemFilterBindingConverter;
      }

      private bool PassSelection() {
        if (commandMenuItem.IsItemVisibleOnlyOnSelection) {
          var adornedElement = OverlayHelper.GetCommandMenuWrappers(commandMenuItem.CommandMenu)?.LastVisibleWrapper?.AdornedElement;
          // Hides the item only when the adorned element is an unselected ListBoxItem or
          // TreeViewItem. Any other element, or a missing wrapper, passes.
          if ((adornedElement as ListBoxItem)?.IsSelected == false
            || (adornedElement as TreeViewItem)?.IsSelected == false) {
            return false;
          }
        }
        return true;
      }

      private bool PassFilterMode(int count) {
        // An empty selection never passes, whatever the mode.
        if (count == 0) return false;

        switch (commandMenuItem.FilterMode) {
          case FilterModes.Any:
            return true;
          case FilterModes.Single:
            return count == 1;
          case FilterModes.Multiple:
            return count > 1;
          default:
            // Values outside the three known modes throw instead of hiding the item.
            throw new NotSupportedException($"{commandMenuItem.FilterMode} is not a valid selection mode");
        }
      }

      /// <summary>
      /// Determines whether a particular item is related and must pass the filter itself.
      /// </summary>
      /// <param name="item">The item.</param>
      /// <returns><c>true</c> if item passes, <c>false</c> otherwise.</returns>
      public bool PassItem(object item) {
        if (item == null) return false;

        return PassItemType(item)
            && (itemFilter?.PassItem(item) ?? true)
            && PassBinding(item);
      }

      private bool PassItemType(object item) {
        // A null ItemType accepts every item; otherwise derived types pass as well.
        return itemType?.IsAssignableFrom(item.GetType()) ?? true;
      }

      private bool PassBinding(object item) {
        // With neither a path nor a converter set, the binding test is skipped and passes.
        if (itemFilterBindingPath == null
            && itemFilterBindingConverter == null)
          return true;

        var value = BindingEvaluatorHelper.GetValue(item, itemFilterBindingPath, itemFilterBindingConverter);
        // Only a boxed true passes; null or a non-bool result fails.
        return value is bool && (bool)value;
      }
    }

    private class FirstSectionComparer : IComparer {
      #region IComparer implementation

      public int Compare(object x, object y) {
        if (x is CommandMenuItem && y is CommandMenuItem) {
          // Arguments are reversed, so higher command types sort first; the Special and Inline
          // bits are masked so they do not affect the order.
          return GetCommandType(y as CommandMenuItem).CompareTo(GetCommandType(x as CommandMenuItem));
        }
        // Non-CommandMenuItem entries compare equal and keep their relative order.
        return 0;
      }

      private static CommandTypes GetCommandType(CommandMenuItem item) {
        return (item.CommandType & ~CommandTypes.Special & ~CommandTypes.Inline);
      }

      #endregion IComparer implementation
    }

    protected class WrapperCommand : RelayCommand {

      public WrapperCommand(ICommand command, CommandMenuItem commandMenuItem) : base(() => OnExecute(command, commandMenuItem), () => CanExecute(command, commandMenuItem)) {
        Command = command;
      }

      public ICommand Command { get; }

      private static bool CanExecute(ICommand command, CommandMenuItem commandMenuItem) {
        return command.CanExecute(GetRelatedItems(commandMenuItem));
      }

      private static void OnExecute(ICommand command, CommandMenuItem commandMenuItem) {
        // Order matters: fill the complete list, close the flyout, execute with the items, then
        // recompute for the next opening.
        commandMenuItem.ResetRelatedItemsFull();
        commandMenuItem.CommandMenu?.HideFlyout();

        command.Execute(GetRelatedItems(commandMenuItem));

        commandMenuItem.CommandMenu?.ResetRelatedItems();
      }

      /// <summary>
      /// An explicit CommandParameter always wins. Without one, Single mode passes the first item
      /// and Any or Multiple passes a new list copy, so a later reset does not change what the
      /// command received. Example: Multiple with three items gives a three-element list.
      /// </summary>
      private static object GetRelatedItems(CommandMenuItem commandMenuItem) {
        var p = commandMenuItem.CommandParameter;
        if (p == null) {
          if (commandMenuItem.FilterMode != FilterModes.Single) {
            return commandMenuItem.RelatedItems.ToList();
          }
          p = commandMenuItem.FirstRelatedItem;
        }
        return p;
      }
    }

    public class ClickInfo {
      public ClickInfo(CommandMenuItem commandMenuItem, bool fromShortcut) {
        CommandMenuItem = commandMenuItem;
        FromShortcut = fromShortcut;
      }

      public CommandMenuItem CommandMenuItem { get; }

      public bool FromShortcut { get; }
    }

    private class BindingEvaluatorHelper : DependencyObject {

      #region Target handling

      public static readonly DependencyProperty TargetProperty =
      DependencyProperty.Register("Target", typeof(object), typeof(BindingEvaluatorHelper));

      public object Target {
        get {
          return GetValue(TargetProperty);
        }
        set {
          SetValue(TargetProperty, value);
        }
      }

      #endregion Target handling

      /// <summary>
      /// Gets the value of the binding applied to the source object.
      /// </summary>
      /// <param name="source">The source object.</param>
      /// <param name="path">The binding path.</param>
      /// <param name="converter">The value converter.</param>
      /// <returns>The binding result.</returns>
      public static object GetValue(object source, PropertyPath path, IValueConverter converter) {
        // A null source yields null, which PassBinding treats as failing.
        if (source == null) return null;

        var binding = new Binding {
          Source = source,
          Path = path,
          Converter = converter
        };

        // A throwaway dependency object lets the binding engine evaluate path and converter once;
        // the value is read back immediately after SetBinding.
        var helper = new BindingEvaluatorHelper();
        BindingOperations.SetBinding(helper, TargetProperty, binding);

        return helper.Target;
      }
    }

    #endregion Special classes
  }
}
