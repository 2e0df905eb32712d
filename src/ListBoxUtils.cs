/*
 * Extension methods on ListBox find the item panel in the visual tree and read or set the first
 * and last visible item index. They ask a VirtualizingBasePanel first, then use the stack panel's
 * scroll offset when scrolling by item, and otherwise test which realized containers overlap the
 * panel. ListBoxHelper builds attached properties on these: FirstVisibleIndex mirrors the scroll
 * position through a ScrollChanged handler; SelectedItems and AutoScroll share one lazily created
 * behavior per ListBox that syncs a bound list with the selection and restores the scroll position
 * after the items change; IgnoreMouseWheel hands wheel events to the parent. Many steps wait for
 * Loaded dispatcher priority, because panels and the ScrollViewer exist only once the template is
 * applied.
 */
using BelsaTra.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Interactivity;
using System.Windows.Input;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Index helpers that work on whatever items panel the ListBox's template produced; each
    /// returns -1 or does nothing when no suitable panel is found.
    /// </summary>
    public static class ListBoxExtension
    {
        /// <summary>
        /// Finds the first VirtualizingStackPanel below the ListBox through
        /// GUIUtils.FindVisualChild; callers treat a null result as "no such panel".
        /// </summary>
        public static VirtualizingStackPanel GetPanel(this ListBox listBox)
        {
            return GUIUtils.FindVisualChild<VirtualizingStackPanel>(listBox);
        }

        /// <summary>
        /// Looks for the custom VirtualizingBasePanel; when present, its own index methods take
        /// priority over every other strategy here.
        /// </summary>
        public static VirtualizingBasePanel GetVirtualizingBasePanel(this ListBox listBox)
        {
            return GUIUtils.FindVisualChild<VirtualizingBasePanel>(listBox);
        }

        // Return -1 if no index is visible (or none can be determined because we're not in a VirtualizingPanel)
        public static Int32 GetFirstVisibleIndex(this ListBox listBox)
        {
            // An empty list returns -1 before any visual-tree search.
            if (listBox.Items.Count == 0)
                return -1;

            VirtualizingBasePanel basePanel = listBox.GetVirtualizingBasePanel();
            if (basePanel != null)
                return basePanel.GetFirstVisibleIndex();

            // With item-based scrolling, the offset along the stacking axis counts items, so
            // truncating it gives the index: a vertical offset of 12.6 returns 12.
            if (VirtualizingPanel.GetScrollUnit(listBox) == ScrollUnit.Item)
            {
                VirtualizingStackPanel panel = listBox.GetPanel();
                if (panel != null)
                    return (int)(panel.Orientation == Orientation.Horizontal ? panel.HorizontalOffset : panel.VerticalOffset);
            }
            else
            {
                // With pixel scrolling, the first realized container in the panel's child order
                // that overlaps the panel is mapped back to its item index.
                ListBoxItem item = listBox.GetVisibleItems().FirstOrDefault();
                if (item != null)
                    return listBox.ItemContainerGenerator.IndexFromContainer(item);
            }
            // Also reached when item scrolling is set but no VirtualizingStackPanel is found.
            return -1;
        }

        /// <summary>
        /// Scrolls so that the item at index becomes the first visible one. It runs at once only
        /// when the ListBox is loaded and its containers are generated; otherwise the work is
        /// queued at Loaded priority so the panel exists by then.
        /// </summary>
        public static void SetFirstVisibleIndex(this ListBox listBox, Int32 index)
        {
            if (listBox.IsLoaded && listBox.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                SetFirstVisibleIndexInternal(listBox, index);
                return;
            }

            // The queued call does not check the state again; it runs once with whatever layout
            // exists at that time.
            UIDispatcher.BeginInvoke(DispatcherPriority.Loaded, () => SetFirstVisibleIndexInternal(listBox, index));
        }

        private static void SetFirstVisibleIndexInternal(ListBox listBox, Int32 index)
        {            
            // Negative indexes, such as the -1 returned for an empty list, are ignored.
            if (index < 0)
                return;

            // Index 0 goes through the ScrollViewer directly, so it works even when no
            // virtualizing panel is found.
            if (index == 0)
            {
                listBox.ScrollToTop();
                return;
            }

            VirtualizingBasePanel basePanel = listBox.GetVirtualizingBasePanel();
            if (basePanel != null)
            {
                basePanel.SetFirstVisibleIndex(index);
                return;
            }

            // When neither panel type is found, an index above 0 leaves the scroll position
            // unchanged.
            VirtualizingStackPanel panel = listBox.GetPanel();
            if (panel != null)
            {
                // Brings the layout up to date so that offsets and containers reflect the current
                // items before the offset is computed.
                if (!panel.IsMeasureValid)
                    panel.UpdateLayout();

                Double offset;
                if (VirtualizingPanel.GetScrollUnit(listBox) == ScrollUnit.Item)
                {
                    // In item units the offset equals the index: index 12 becomes offset 12.
                    offset = index;
                }
                else
                {
                    // In pixel units the container may not exist yet because of virtualization.
                    // BringIndexIntoViewPublic realizes it, and the lookup is then tried again.
                    UIElement item = listBox.ItemContainerGenerator.ContainerFromIndex(index) as UIElement;
                    if (item == null)
                    {
                        panel.BringIndexIntoViewPublic(index);
                        item = listBox.ItemContainerGenerator.ContainerFromIndex(index) as UIElement;
                    }
                    if (item == null)
                        return; // Container is not and cannot be created for this item (weird)

                    // The container's position within the panel becomes the scroll offset along
                    // the stacking axis.
                    offset = panel.GetItemOffset(item);
                }

                // The panel's orientation decides which axis is scrolled.
                if (panel.Orientation == Orientation.Horizontal)
                    panel.SetHorizontalOffset(offset);
                else
                    panel.SetVerticalOffset(offset);

                return;
            }
        }

        /// <summary>
        /// Unlike GetFirstVisibleIndex this has no scroll-unit branch: without a
        /// VirtualizingBasePanel it always uses the overlap test on realized containers.
        /// </summary>
        public static Int32 GetLastVisibleIndex(this ListBox listBox)
        {
            if (listBox.Items.Count == 0)
                return -1;

            VirtualizingBasePanel basePanel = listBox.GetVirtualizingBasePanel();
            if (basePanel != null)
                return basePanel.GetLastVisibleIndex();

            ListBoxItem item = listBox.GetVisibleItems().LastOrDefault();
            if (item != null)
                return listBox.ItemContainerGenerator.IndexFromContainer(item);

            return -1;
        }

        /// <summary>
        /// Returns a lazy query: the overlap test runs when the result is enumerated, against the
        /// layout at that moment. Only containers that are currently realized children of the first
        /// VirtualizingPanel found are considered.
        /// </summary>
        public static IEnumerable<ListBoxItem> GetVisibleItems(this ListBox listBox)
        {
            var panel = GUIUtils.FindVisualChild<VirtualizingPanel>(listBox);
            if(panel == null)
            {
                return Enumerable.Empty<ListBoxItem>();
            }
            else
            {
                // Non-ListBoxItem children are skipped by OfType before visibility is tested.
                return panel.Children.OfType<ListBoxItem>().Where(c => IsUserVisible(c, panel));
            }
        }

        /// <summary>
        /// Maps the element's own rectangle into the parent's coordinates and checks it against the
        /// parent's area. Partial overlap counts: an item at y = -10 with height 20 in a parent 100
        /// high spans -10..10 and is visible.
        /// </summary>
        private static bool IsUserVisible(FrameworkElement element, FrameworkElement parent)
        {
            // Hidden or collapsed elements are rejected before any transform is attempted.
            if (!element.IsVisible)
                return false;

            var bounds = element.TransformToAncestor(parent).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            var rect = new Rect(0.0, 0.0, parent.ActualWidth, parent.ActualHeight);
            return rect.IntersectsWith(bounds);
        }
    }

    /// <summary>
    /// Attached properties for ListBoxes that keep the scroll position, the selected items and
    /// mouse-wheel handling in sync with bound data.
    /// </summary>
    public static class ListBoxHelper
    {
        /// <summary>
        /// Acts as a set of ListBoxes that already have the FirstVisibleIndex ScrollChanged
        /// handler; only the keys matter, and each value is null.
        /// </summary>
        static ConditionalWeakTable<ListBox, object> _listBoxes = new ConditionalWeakTable<ListBox, object>();

        #region FirstVisibleIndex

        /// <summary>
        /// Binds two-way by default, so user scrolling written back by ScrollChanged reaches the
        /// bound source; the default value is 0.
        /// </summary>
        public static readonly DependencyProperty FirstVisibleIndexProperty = DependencyProperty.RegisterAttached("FirstVisibleIndex", typeof(Int32), typeof(ListBoxHelper),
            new FrameworkPropertyMetadata
            {
                PropertyChangedCallback = OnFirstVisibleIndexChanged,
                BindsTwoWayByDefault = true
            });

        public static Int32 GetFirstVisibleIndex(DependencyObject d)
        {
            return (Int32)d.GetValue(FirstVisibleIndexProperty);
        }

        public static void SetFirstVisibleIndex(DependencyObject d, Int32 value)
        {
			d.SetValue(FirstVisibleIndexProperty, value);
        }

        /// <summary>
        /// Runs on every value change, whether it comes from the binding or from ScrollChanged
        /// writing the current index back.
        /// </summary>
        static void OnFirstVisibleIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListBox listBox = d as ListBox;
            if (listBox == null)
                throw new InvalidOperationException("The FirstVisibleIndex attached property can only be applied to ListBox controls.");

			// The handler is attached before any scrolling, so the scroll this callback triggers
			// is reported back through ScrollChanged.
			attachFirstVisibleIndexBehaviour(listBox);

			// Scroll to desired position if the value changed manually, not by ScrollChanged
			// writing the index the list already shows
			if ((Int32)e.NewValue != listBox.GetFirstVisibleIndex())
				listBox.SetFirstVisibleIndex((Int32)e.NewValue);
        }

		public static void attachFirstVisibleIndexBehaviour(ListBox listBox)
        {
			// The table stops the ScrollChanged handler from being added more than once per
			// ListBox. It holds its ListBoxes weakly, so a closed one can be freed.
			if (!_listBoxes.TryGetValue(listBox, out _))
            {
				// The ListBox is recorded before the handler is added, even when adding is
				// deferred, so repeated calls in the meantime queue nothing more.
				_listBoxes.Add(listBox, null);
				// A loaded ListBox already has its ScrollViewer, so the handler can be added
				// immediately.
				if (listBox.IsLoaded)
					listBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ScrollChanged));
				else
					// must wait until before listbox is completely loaded, otherwise the ScrollViewer will not be added
					listBox.Dispatcher.BeginInvoke(new Action(() =>
					{
						// Runs at Loaded priority, once the template and ScrollViewer are in
						// place.
						listBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ScrollChanged));
					}), DispatcherPriority.Loaded);
            }
        }
        #endregion

        #region ScrollToTop/ScrollToBottom/IsScrolledToEnd

        /// <summary>
        /// Uses the first ScrollViewer found inside the ListBox; does nothing when there is none.
        /// </summary>
        public static void ScrollToTop(this ListBox listBox)
        {
            var scrollviewer = GUIUtils.FindVisualDescendantByType<ScrollViewer>(listBox);
            if (scrollviewer == null)
                return;

            scrollviewer.ScrollToTop();
        }

        public static void ScrollToBottom(this ListBox listBox)
        {
            var scrollviewer = GUIUtils.FindVisualDescendantByType<ScrollViewer>(listBox);
            if (scrollviewer == null)
                return;

            scrollviewer.ScrollToEnd();
        }

        /// <summary>
        /// Checks only the vertical axis; returns false when no ScrollViewer is found.
        /// </summary>
        public static bool IsScrolledToTop(this ListBox listBox)
        {
            var scrollviewer = GUIUtils.FindVisualDescendantByType<ScrollViewer>(listBox);
            if (scrollviewer == null)
                return false;

            // Requires an exact offset of zero.
            return scrollviewer.VerticalOffset == 0;
        }

        public static bool IsScrolledToBottom(this ListBox listBox)
        {
            var scrollviewer = GUIUtils.FindVisualDescendantByType<ScrollViewer>(listBox);
            var offset = scrollviewer?.VerticalOffset;
            var bottom = scrollviewer?.ScrollableHeight;
            // With no ScrollViewer both values are null, and the lifted comparison and HasValue
            // checks give false. Example: offset 300 with ScrollableHeight 300 returns true, as
            // does content that fits without scrolling (0 and 0).
            return offset >= bottom && offset.HasValue && bottom.HasValue;
        }

        #endregion

        // If ListBox is bound to ObservableCollection and scrolling behaviour will be Manual, then we
        // are changing FirstVisibleIndex, when ItemsSource collection is changed.
        static void ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// The handler was added on the ListBox itself, so the sender is that ListBox.
			var listBox = (ListBox)sender;
		    // The index is written back only when a binding exists whose mode sends values to the
		    // source; Default counts because the property binds two-way by default.
		    var firstVisibleIndexBinding = BindingOperations.GetBinding(listBox, FirstVisibleIndexProperty);
			var firstVisibleIndexBindingMode= firstVisibleIndexBinding?.Mode;
			if(firstVisibleIndexBindingMode.HasValue 
				&& (firstVisibleIndexBindingMode==BindingMode.Default || firstVisibleIndexBindingMode == BindingMode.TwoWay || firstVisibleIndexBindingMode== BindingMode.OneWayToSource))
            {
                // An empty list is skipped so that -1 is never pushed to the source. The written
                // value equals the displayed index, so OnFirstVisibleIndexChanged does not scroll
                // again.
                if (listBox.Items.Count > 0)
                    SetFirstVisibleIndex(listBox, listBox.GetFirstVisibleIndex());
            }
        }

        #region SetSelectedItems

        private static SelectedItemsAndScrollBehavior GetSelectedAndScrollBehavior(DependencyObject obj)
        {
            return (SelectedItemsAndScrollBehavior)obj.GetValue(SelectedAndScrollBehaviorProperty);
        }

        static void SetSelectedAndScrollBehavior(DependencyObject obj, SelectedItemsAndScrollBehavior value)
        {
            obj.SetValue(SelectedAndScrollBehaviorProperty, value);
        }

        /// <summary>
        /// Holds the private behavior instance for each ListBox; it has no metadata, so it starts
        /// null until GetSelectedItemsAndScrollBehavior creates it.
        /// </summary>
        public static readonly DependencyProperty SelectedAndScrollBehaviorProperty = DependencyProperty.RegisterAttached("SelectedAndScrollBehavior", typeof(SelectedItemsAndScrollBehavior), typeof(ListBoxHelper));

        /// <summary>
        /// The list kept in sync with the ListBox selection; how it syncs depends on the binding
        /// mode read in OnAttached.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(ListBoxHelper),
                                              new PropertyMetadata(null, OnSelectedItemsChanged));

        public static void SetSelectedItems(ListBox listBox, IList list)
        {
            listBox.SetValue(SelectedItemsProperty, list);
        }

        public static IList GetSelectedItems(ListBox listBox)
        {
            return listBox.GetValue(SelectedItemsProperty) as IList;
        }

        /// <summary>
        /// Detaches before BoundList is replaced, so OnDetaching unsubscribes from the old list
        /// rather than the new one. Reattaching waits for Loaded priority, and the IsAttached check
        /// keeps two queued callbacks (for example SelectedItems and AutoScroll set together) from
        /// attaching twice.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = GetSelectedItemsAndScrollBehavior(d);
            behavior.Detach();
            behavior.BoundList = (IList)e.NewValue;
            UIDispatcher.BeginInvoke(DispatcherPriority.Loaded, ()=>
            {
                if (!behavior.IsAttached)
                    behavior.Attach(d);
            });
        }

        #endregion

        #region AutoScroll

        public static readonly DependencyProperty AutoScrollProperty = DependencyProperty.RegisterAttached("AutoScroll", typeof(bool), typeof(ListBoxHelper),
                                              new PropertyMetadata(false, OnAutoScrollChanged));

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollProperty, value);
        }

        /// <summary>
        /// Same detach, update, reattach sequence as OnSelectedItemsChanged, because OnAttached
        /// decides which handlers to add from AutoScroll.
        /// </summary>
        private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = GetSelectedItemsAndScrollBehavior(d);
            behavior.Detach();
            behavior.AutoScroll = (bool)e.NewValue;
            UIDispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!behavior.IsAttached)
                    behavior.Attach(d);
            });
        }

        /// <summary>
        /// Creates the behavior on first use, seeded with the current AutoScroll and SelectedItems
        /// values, and stores it on the ListBox so both property callbacks share one instance.
        /// </summary>
        private static SelectedItemsAndScrollBehavior GetSelectedItemsAndScrollBehavior(DependencyObject d)
        {
            var behavior = GetSelectedAndScrollBehavior(d);
            if (behavior == null)
            {
                behavior = new SelectedItemsAndScrollBehavior
                {
                    AutoScroll = GetAutoScroll(d),
                    BoundList = GetSelectedItems(d as ListBox)
                };
                SetSelectedAndScrollBehavior(d, behavior);
            }
            return behavior;
        }

        /// <summary>
        /// Behavior that copies between BoundList and the ListBox selection in the directions the
        /// binding mode allows, and, when AutoScroll is on, remembers a scroll anchor on each
        /// scroll and restores it when the items source collection changes.
        /// </summary>
        private class SelectedItemsAndScrollBehavior : Behavior<ListBox>
        {
            /// <summary>
            /// ItemsSource has no change event, so this descriptor is used to be notified when the
            /// ListBox's items source is replaced.
            /// </summary>
            private static readonly DependencyPropertyDescriptor itemsSourcePropertyDescriptor =
                    DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));

            /// <summary>
            /// Non-public ListBox method found by reflection for multi-selection; it is invoked
            /// only if the lookup succeeded.
            /// </summary>
            private static readonly MethodInfo setSelectedItemsMI = typeof(ListBox).GetMethod("SetSelectedItems", BindingFlags.NonPublic | BindingFlags.Instance);

            public bool IsAttached => AssociatedObject != null;

            public IList BoundList { get; set; }
            public bool AutoScroll { get; set; }

            /// <summary>
            /// Gets a value indicating whether changes to the source are being applied.
            /// </summary>
            public bool UpdatingSource { get; private set; }

            /// <summary>
            /// Gets a value indicating whether changes to the target are being applied.
            /// </summary>
            public bool UpdatingTarget { get; private set; }

            /// <summary>
            /// Gets a value indicating whether changes are being applied.
            /// </summary>
            private bool Updating
            {
                get { return this.UpdatingSource || this.UpdatingTarget; }
            }

            /// <summary>
            /// Set when a copy to the selection was requested while the ListBox was invisible; the
            /// copy runs when it becomes visible.
            /// </summary>
            bool updateTargetWhenVisible;
            /// <summary>
            /// The current items source collection, kept so its handler can be removed when
            /// ItemsSource is replaced or the behavior detaches.
            /// </summary>
            INotifyCollectionChanged observableItemsSource;

            protected override void OnAttached()
            {
                base.OnAttached();

                var listBox = AssociatedObject;

                // The direct call subscribes to the items source already present at attach time.
                if (AutoScroll)
                {
                    listBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ListBox_ScrollChanged));
                    itemsSourcePropertyDescriptor.AddValueChanged(listBox, OnItemsSourceChanged);
                    OnItemsSourceChanged(listBox, EventArgs.Empty);
                }

                var selectedItemsUpdateSource = false;
                var selectedItemsUpdateTarget = false;

                // determine whether we only should set the target binding or both
                var mode = BindingOperations.GetBinding(listBox, ListBoxHelper.SelectedItemsProperty)?.Mode ??
                           BindingOperations.GetMultiBinding(listBox, ListBoxHelper.SelectedItemsProperty)?.Mode;

                // With no binding or a OneTime binding, the list is copied into the selection once
                // and no further syncing is set up.
                if (mode != null && mode.Value != BindingMode.OneTime)
                {
                    switch (mode.Value)
                    {
                        case BindingMode.Default:
                        case BindingMode.TwoWay:
                            selectedItemsUpdateSource = selectedItemsUpdateTarget = true;
                            break;
                        case BindingMode.OneWay:
                            selectedItemsUpdateTarget = true;
                            break;
                        case BindingMode.OneWayToSource:
                            selectedItemsUpdateSource = true;
                            break;
                    }
                }
                else
                {
                    UpdateTarget();
                    Interaction.GetBehaviors(listBox).Remove(this);
                    return;
                }

                // Needed so that a copy deferred by UpdateTarget while invisible runs later.
                listBox.IsVisibleChanged += ListBox_IsVisibleChanged;

                if (selectedItemsUpdateSource)
                    listBox.SelectionChanged += ListBox_SelectionChanged;

                if (selectedItemsUpdateTarget)
                {
                    // Initialize Source
                    UpdateTarget();

                    // Only a list that raises CollectionChanged keeps the selection updated after
                    // the first copy.
                    if (BoundList is INotifyCollectionChanged observableList)
                    {
                        observableList.CollectionChanged += ObservableList_CollectionChanged;
                    }
                }
            }

            protected override void OnDetaching()
            {
                // AssociatedObject is still set at this point; every removal is harmless even if
                // the matching handler was never added.
                base.OnDetaching();

                var listBox = AssociatedObject;
                // Null when the behavior was never attached, as when a property callback detaches
                // before the first attach.
                if (listBox == null)
                    return;

                listBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ListBox_ScrollChanged));

                listBox.IsVisibleChanged -= ListBox_IsVisibleChanged;
                listBox.SelectionChanged -= this.ListBox_SelectionChanged;
                
                if (BoundList is INotifyCollectionChanged)
                {
                    (BoundList as INotifyCollectionChanged).CollectionChanged -= this.ObservableList_CollectionChanged;
                }

                if (observableItemsSource != null)
                    observableItemsSource.CollectionChanged -= ObservableItemsSource_CollectionChanged;

                itemsSourcePropertyDescriptor.RemoveValueChanged(listBox, OnItemsSourceChanged);
            }

            void ListBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Runs the pending copy only when the ListBox becomes visible and one was
                // deferred.
                if ((bool)e.NewValue && this.updateTargetWhenVisible)
                    UpdateTarget();
            }

            void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateSource();
            }

            void ListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                SaveScrollOffset();
            }

            void ObservableList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                UpdateTarget();
            }

            void OnItemsSourceChanged(object sender, EventArgs e)
            {
                // Unsubscribes from the previous collection before switching, so a replaced source
                // no longer triggers restores.
                if (observableItemsSource != null)
                    observableItemsSource.CollectionChanged -= ObservableItemsSource_CollectionChanged;

                observableItemsSource = AssociatedObject.ItemsSource as INotifyCollectionChanged;

                if (observableItemsSource != null)
                    observableItemsSource.CollectionChanged += ObservableItemsSource_CollectionChanged;
            }

            void ObservableItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                RestoreScroll();
            }

            /// <summary>
            /// The Updating guard blocks reentry: setting the selection here raises
            /// SelectionChanged, and UpdateSource then returns instead of overwriting the bound
            /// list in the middle of the copy.
            /// </summary>
            private void UpdateTarget()
            {
                if (this.Updating)
                    return;

                this.UpdatingTarget = true;

                try
                {
                    if (!AssociatedObject.IsVisible)
                    {
                        // Deferred until visible; the finally block still clears UpdatingTarget.
                        this.updateTargetWhenVisible = true;
                        return;
                    }

                    this.OnUpdateTarget();
                    this.updateTargetWhenVisible = false;
                }
                finally
                {
                    this.UpdatingTarget = false;
                }
            }

            /// <summary>
            /// Scroll anchor written by SaveScrollOffset and OnUpdateTarget and read by
            /// RestoreScroll.
            /// </summary>
            object selectedItem;
            object firstVisibleItem;
            int distanceBetweenFirstItemAndSelectedItem;

            private void OnUpdateTarget()
            {
                var list = this.BoundList;
                if (list == null)
                    return;

                var listbox = AssociatedObject;

                // Each bound item is replaced by the matching instance in Items before selecting,
                // and NotNull is applied to the result.
                var selectedItems = list.OfType<object>().Select(GetRealItem).NotNull().ToList();
                // Clearing first keeps the old selection from lingering in single mode when the
                // list is empty.
                listbox.SelectedItem = null;
                if (listbox.SelectionMode == SelectionMode.Single)
                {
                    // Single selection takes only the first item of the bound list.
                    listbox.SelectedItem = selectedItems.FirstOrDefault();
                }
                else
                {
                    // Use faster custom method if it exists, otherwise use the slower fallback
                    if (listbox is WPFListBox)
                        (listbox as WPFListBox).SelectItems(selectedItems);
                    else
                        setSelectedItemsMI?.Invoke(listbox, new object[] {selectedItems});
                }

                // The anchor becomes the first selected item at distance 0, so RestoreScroll puts
                // it at the top: a selected item at index 40 makes 40 the first visible index.
                this.selectedItem = selectedItems.FirstOrDefault();
                this.distanceBetweenFirstItemAndSelectedItem = 0;
                this.firstVisibleItem = null;

                this.RestoreScroll();
            }

            private void UpdateSource()
            {
                if (this.Updating)
                    return;

                this.UpdatingSource = true;

                try
                {
                    this.OnUpdateSource();
                }
                finally
                {
                    this.UpdatingSource = false;
                }
            }

            /// <summary>
            /// Copies the ListBox selection into BoundList, replacing its contents.
            /// </summary>
            private void OnUpdateSource()
            {
                var list = this.BoundList;
                if (list == null)
                    return;

                // Avoid change to SelectedItemsAndScrollBehavior causing two unnessary copies and no changes to list (creating worse binding performance)
                var selectedItems = new ArrayList(this.AssociatedObject.SelectedItems);
                // A snapshot identical to the list in the same order causes no change; a different
                // order still rewrites it.
                if (selectedItems.OfType<object>().SequenceEqual(list.OfType<object>()))
                    return;

                if (list is IRangeCollection)
                {
                    (list as IRangeCollection).SetAll(selectedItems);
                }
                else
                {
                    list.Clear();
                    // Zero or one item is handled with plain Clear and Add.
                    switch (selectedItems.Count)
                    {
                        case 0: break;
                        case 1: list.Add(selectedItems[0]); break;
                        default:
                            try
                            {
                                // Create an list with the target type so AddRange is supported
                                var baseGenericListType = typeof(List<>);
                                // When BoundList is a List<T>, a List<T> of the selection is built
                                // and passed to AddRange by reflection; if any step throws, the
                                // exception is swallowed and the loop below adds the items one by
                                // one.
                                if (GenericTypeHelper.IsType(this.BoundList.GetType(), baseGenericListType))
                                {
                                    var types = GenericTypeHelper.GetGenericTypeArguments(this.BoundList.GetType(), baseGenericListType);
                                    var genericListType = baseGenericListType.MakeGenericType(types);
                                    IList genericList = System.Activator.CreateInstance(genericListType) as IList;
                                    foreach (var item in selectedItems)
                                    {
                                        genericList.Add(item);
                                    }
                                    this.BoundList.Clear();
                                    var addRangeMethodInfo = genericListType.GetMethod("AddRange");
                                    addRangeMethodInfo.Invoke(this.BoundList, new object[] { genericList });
                                    // Leaves the switch and skips the one-by-one loop.
                                    break;
                                }
                            }
                            catch (Exception) { }
                            foreach (var item in selectedItems)
                                list.Add(item);

                            break;
                    }
                }

                // Records the new selection as the scroll anchor (only when AutoScroll is on).
                SaveScrollOffset();
            }

            /// <summary>
            /// We need to do this because the virtualizing panel generates new items on a filter change,
            /// but still holds on to the old item. Thus the old item doesn't exist in the bound list.
            /// All this because the virtualizing panel's items have not the same hashCode as our item.
            /// </summary>
            private object GetRealItem(object item)
            {
                if (item == null)
                    return null;

                // IndexOf matches by equality, so an equal object is swapped for the instance
                // Items holds: a bound object equal to Items[5] becomes Items[5].
                var i = AssociatedObject.Items.IndexOf(item);
                if (i >= 0)
                    return AssociatedObject.Items[i];
                else
                    return item;
            }

            void SaveScrollOffset()
            {
                // Skipped while RestoreScroll runs, so scroll events caused by restoring do not
                // overwrite the anchor being restored.
                if (isRestoringScroll || !AutoScroll)
                    return;

                var listBox = AssociatedObject;
                selectedItem = listBox.SelectedItem;

                var firstVisibleIndex = listBox.GetFirstVisibleIndex();
                // With an invalid index, firstVisibleItem keeps its earlier value.
                if (firstVisibleIndex >= 0 && firstVisibleIndex < listBox.Items.Count)
                    firstVisibleItem = listBox.Items[firstVisibleIndex];

                // If the SelectedItem is not visible, this could be negative
                if (listBox.SelectedIndex < 0 || firstVisibleIndex < 0)
                    distanceBetweenFirstItemAndSelectedItem = 0;
                else
                    distanceBetweenFirstItemAndSelectedItem = listBox.SelectedIndex - firstVisibleIndex;
            }

			/// <summary>
			/// Tries three steps in order: keep the selected item at its saved distance from the
			/// top, else bring the saved first visible item to the top, else scroll to the top if
			/// that item is gone. With neither anchor set, nothing moves.
			/// </summary>
			void RestoreScroll()
			{
				// This also works if the items are filtered!

				if (!AutoScroll)
					return;

				var listBox = AssociatedObject;

				isRestoringScroll = true;

				try
				{
					if (selectedItem != null)
                    {
						var index = listBox.Items.IndexOf(selectedItem);
						if (index >= 0)
                        {
							// Example: the selected item moves to index 8 with distance 5, so
							// index 3 becomes first; index 2 with distance 5 gives -3, which is
							// clamped to 0.
							listBox.SetFirstVisibleIndex(Math.Max(0, index - distanceBetweenFirstItemAndSelectedItem));
							return;
						}
					}

					if (firstVisibleItem != null)
                    {
						var index = listBox.Items.IndexOf(firstVisibleItem);
						if (index >= 0)
                        {
							listBox.SetFirstVisibleIndex(Math.Max(0, index));
							return;
						}
						else
                        {
							listBox.ScrollToTop();
						}
					}
				}
				finally
				{
					isRestoringScroll = false;
				}
			}

			/// <summary>
			/// Static, so it is shared by every instance: while any behavior is restoring, all of
			/// them skip saving.
			/// </summary>
			static bool isRestoringScroll;
        }
        #endregion

        #region IgnoreMouseWheel
        public static readonly DependencyProperty IgnoreMouseWheelProperty = DependencyProperty.RegisterAttached("IgnoreMouseWheel", typeof(bool), typeof(ListBoxHelper),
                                              new PropertyMetadata(false, OnIgnoreMouseWheelChanged));

        public static bool GetIgnoreMouseWheel(DependencyObject obj)
        {
            return (bool)obj.GetValue(IgnoreMouseWheelProperty);
        }

        public static void SetIgnoreMouseWheel(DependencyObject obj, bool value)
        {
            obj.SetValue(IgnoreMouseWheelProperty, value);
        }

        /// <summary>
        /// Adds the behavior when the value becomes true and none is present, and removes it when
        /// the value becomes false.
        /// </summary>
        private static void OnIgnoreMouseWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listBox = d as UIElement;
            var behavior = Interaction.GetBehaviors(listBox).OfType<IgnoreMouseWheelBehavior>().FirstOrDefault();
            // A behavior is added (and so attached) only when the value is true and none is
            // present. Setting the value to false removes (and so detaches) it.
            if (behavior == null && (bool)e.NewValue)
            {
                Interaction.GetBehaviors(listBox).Add(new IgnoreMouseWheelBehavior());
            }
            else if (behavior != null && !(bool)e.NewValue)
            {
                Interaction.GetBehaviors(listBox).Remove(behavior);
            }
        }

        /// <summary>
        /// Stops a ListBox from consuming wheel scrolling by marking the event handled and raising
        /// a fresh bubbling MouseWheel event on its parent, so an outer scroller can scroll
        /// instead.
        /// </summary>
        public sealed class IgnoreMouseWheelBehavior : Behavior<UIElement>
        {
            protected override void OnAttached()
            {
                base.OnAttached();
                AssociatedObject.PreviewMouseWheel += AssociatedObject_PreviewMouseWheel;
            }

            protected override void OnDetaching()
            {
                AssociatedObject.PreviewMouseWheel -= AssociatedObject_PreviewMouseWheel;
                base.OnDetaching();
            }

            void AssociatedObject_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
            {
                // An event that something else already handled is left alone.
                if (!e.Handled)
                {
                    e.Handled = true;
                    // A new args object is needed because the original is now handled; it is
                    // raised as the bubbling MouseWheel event, starting at the parent.
                    var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                    eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                    eventArg.Source = sender;
                    // Uses the logical parent first, then the nearest ancestor found by
                    // GUIUtils.FindAncestor that is not the sender.
                    var parent = (UIElement)((FrameworkElement)sender).Parent ??
                                 GUIUtils.FindAncestor<UIElement>((FrameworkElement)sender, o => o != sender);
                    // With no parent found, the wheel event is simply swallowed.
                    if (parent == null)
                        return;
                    parent.RaiseEvent(eventArg);
                }
            }
        }
        #endregion
    }
}
