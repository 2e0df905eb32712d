/*
 * Adds multiple selection to a tree view. Each click is read together with the Ctrl and Shift keys
 * and edits the SelectedItems list, and the list is then pushed onto the TreeViewItem containers.
 * SelectedItems may be bound to an observable list. Edits made to it from outside also reach the
 * containers, while edits made during a click are transferred only once, after the click is
 * handled. A container is found through an ITreeNode's parent chain, expanding and realizing each
 * level on the way, or else by searching containers that already exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ManagedInterfaces;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Multi-select TreeView that implements Shift+Click and Ctrl+Click behaviors.
    /// </summary>
    /// <remarks>
    /// This TreeView is data-bindable on SelectedItems and implements
    /// a SelectionChanged event that behaves similarly to ListView's.
    /// </remarks>
    public class WPFTreeViewMultiSelect : WPFTreeView
    {
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IList), typeof(WPFTreeViewMultiSelect),
                new PropertyMetadata(null, (d, e) => (d as WPFTreeViewMultiSelect).OnSelectedItemsChanged(e)));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WPFTreeViewMultiSelect));

        public IList SelectedItems
        {
            get
            {
                // A missing list is replaced by a new ArrayList and stored through the setter, so
                // later reads return the same instance.
                IList result = (IList)GetValue(SelectedItemsProperty);

                if (result == null)
                    SelectedItems = result = new ArrayList();

                return result;
            }

            set { SetValue(SelectedItemsProperty, value); }
        }

        private void OnSelectedItemsChanged(DependencyPropertyChangedEventArgs e)
        {
            // Lists that do not implement INotifyCollectionChanged, such as the default ArrayList,
            // get no subscription, so only clicks update the containers for them.
            var oldValue = e.OldValue as INotifyCollectionChanged;

            if (oldValue != null)
                oldValue.CollectionChanged -= this.ObservableCollection_CollectionChanged;

            var newValue = e.NewValue as INotifyCollectionChanged;

            if (newValue != null)
                newValue.CollectionChanged += this.ObservableCollection_CollectionChanged;
        }

        private void ObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Changes made by the click handlers are skipped here, because OnSelectedItemChanged
            // transfers once after they finish.
            if (this.changingSelection)
                return;

            this.TransferSelectionToGui();
        }

        public event RoutedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue can be null, and then every Make method returns early and SelectedItems is
            // left as it is; the branches mask only Ctrl and Shift, so other modifiers held down
            // do not change the choice.
            var item = e.NewValue;

            // Set before SelectedItems is edited, so each Add, Remove or Clear on an observable
            // list does not start its own transfer; it is cleared in finally even if a step
            // throws.
            changingSelection = true;

            try
            {
                // Ctrl+Click
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control))
                    MakeToggleSelection(item);

                // Shift+Click
                else if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Shift))
                    MakeAnchorSelection(item, true);

                // Ctrl+Shift+Click
                else if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift))
                    == (ModifierKeys.Control | ModifierKeys.Shift))
                    MakeAnchorSelection(item, false);

                // Just a Click
                else
                    MakeSingleSelection(item);

                // Containers are updated before base handling and before SelectionChanged is
                // raised, so handlers see containers that match SelectedItems.
                TransferSelectionToGui();

                base.OnSelectedItemChanged(e);
                RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
            }
            finally
            {
                this.changingSelection = false;
            }
        }

        /// <summary>
        /// Reflection handle for TreeView's non-public IsSelectionChangeActive instance property.
        /// </summary>
        readonly static PropertyInfo isSelectionChangeActiveProperty =
            typeof(TreeView).GetProperty("IsSelectionChangeActive", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Items whose containers were last marked selected; compared with SelectedItems to find
        /// the containers to unselect.
        /// </summary>
        List<object> internalSelectedItems = new List<object>();

        private void TransferSelectionToGui()
        {
            // The flag is raised around all IsSelected changes and its earlier value is restored
            // in finally, so nesting inside an active change keeps that state.
            var oldState = isSelectionChangeActiveProperty.GetValue(this);

            isSelectionChangeActiveProperty.SetValue(this, true);

            try
            {
                // Items dropped since the last transfer: last [A, B] and now [B, C] gives A. It is
                // enumerated before the list is replaced below.
                var toUnselect = internalSelectedItems.Except(this.SelectedItems.OfType<object>());

                foreach (var item in toUnselect)
                {
                    var tvi = ContainerFromItem(item);

                    if (tvi is not null)
                        tvi.IsSelected = false;
                }

                internalSelectedItems.Clear();
                internalSelectedItems = SelectedItems.OfType<object>().ToList();

                foreach (var item in internalSelectedItems)
                {
                    var tvi = ContainerFromItem(item);

                    if (tvi is not null)
                    {
                        tvi.IsSelected = true;
                        tvi.BringIntoView();
                    }
                }
            }
            finally
            {
                isSelectionChangeActiveProperty.SetValue(this, oldState);
            }
        }

        /// <summary>
        /// Item of the last plain click or Ctrl click; Shift ranges start here and do not move it.
        /// </summary>
        object anchorItem;
        bool changingSelection;

        private void MakeSingleSelection(object item)
        {
            if (item is null)
                return;

            var list = this.SelectedItems;
            list.Clear();
            list.Add(item);

            anchorItem = item;
        }

        private void MakeToggleSelection(object item)
        {
            if (item is null)
                return;

            var list = this.SelectedItems;

            if (list.Contains(item))
                list.Remove(item);
            else
                list.Add(item);

            anchorItem = item;
        }

        /// <summary>
        /// clearCurrent is true for Shift, so the range replaces the selection; it is false for
        /// Ctrl+Shift, so the range is added to the current items.
        /// </summary>
        private void MakeAnchorSelection(object item, bool clearCurrent)
        {
            if (item is null)
                return;

            var list = SelectedItems;

            if (clearCurrent)
            {
                list.Clear();
            }

            // Visible items in display order: an expanded root R with children C1 and C2 gives R,
            // C1, C2, and a collapsed R gives only R.
            var allItems = GetItems(this.ItemContainerGenerator).ToList();

            int anchorIdx = allItems.IndexOf(anchorItem);
            int curIdx = allItems.IndexOf(item);
            // Without a visible anchor (none yet, or in a collapsed branch) the range is the item.
            if (anchorIdx < 0)
                anchorIdx = curIdx;

            // With the anchor at index 1 and a click at index 3, startIdx is 1 and cnt is 3, which
            // selects indexes 1 to 3 in either click direction.
            int startIdx = Math.Min(curIdx, anchorIdx);
            int cnt = Math.Max(curIdx, anchorIdx) - startIdx + 1;

            foreach (var selectedItem in allItems.Skip(startIdx).Take(cnt))
                list.Add(selectedItem);
        }

        private TreeViewItem ContainerFromItem(object item)
        {
            try
            {
                // ITreeNode items use the parent-chain lookup, which can expand and realize
                // containers; other items are found only among containers that already exist.
                var itemAsITreeNode = item as ITreeNode;

                if (itemAsITreeNode is not null)
                    return ContainerFromItem(this, itemAsITreeNode);

                return ContainerFromItem(this, item);
            }
            catch (Exception ex)
            {
                // Any exception is logged at error level and treated as no container, so callers
                // skip that item.
                BelsaTra.Utils.Logger.Instance().WriteLog(Utils.LogLevels.Error, "WPFTreeViewMultiSelect.ContainerFromItem: " + ex.Message);
                return null; // Kick it from the selected items.
            }
        }

        /// <summary>
        /// Null if reflection does not find the method; the realizing step below is then skipped.
        /// </summary>
        private static readonly MethodInfo bringIndexIntoViewMI =
            typeof(VirtualizingStackPanel).GetMethod("BringIndexIntoView", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Descends from the tree view one level per ancestor, starting at the root: for root R,
        /// child C and node G the path is R, C, G. A level without a container returns null.
        /// </summary>
        private static TreeViewItem ContainerFromItem(ItemsControl itemsControl, ITreeNode node)
        {
            if (itemsControl == null || node == null) return null;
            // If we won't work with node that is in a different place in the hierarchy.
            IEnumerable<ITreeNode> requiredHierarchy = GetParentNodes(node).Reverse().ToList();
            foreach (var parent in requiredHierarchy)
            {
                var res = DirectChildContainerFromItem(itemsControl, parent);
                if (res != null)
                {
                    itemsControl = res;
                }
                else
                {
                    return null;
                }
            }

            return itemsControl as TreeViewItem;
        }

        private static IEnumerable<ITreeNode> GetParentNodes(ITreeNode startingNode)
        {
            var node = startingNode;
            while (node != null)
            {
                yield return node;
                node = node.Parent;
            }
        }

        private static TreeViewItem DirectChildContainerFromItem(ItemsControl itemsControl, ITreeNode node)
        {
            if (itemsControl == null || node == null)
            {
                return null;
            }

            if (itemsControl.DataContext == node)
            {
                return itemsControl as TreeViewItem;
            }

            // A collapsed item is expanded so its children get containers, and it is left expanded
            // afterwards.
            if (itemsControl is TreeViewItem treeViewItem && !treeViewItem.IsExpanded)
            {
                treeViewItem.IsExpanded = true;
            }

            if (itemsControl.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem headerControl)
            {
                return headerControl;
            }

            // A child with no container yet, such as under virtualization, is reached through the
            // host panel: the presenter named "ItemsHost" is taken from the template, and
            // otherwise from a visual-tree search, which is tried again after one layout pass.
            itemsControl.ApplyTemplate();
            var itemsPresenter = itemsControl.Template.FindName("ItemsHost", itemsControl) as ItemsPresenter;
            if (itemsPresenter != null)
            {
                itemsPresenter.ApplyTemplate();
            }
            else
            {
                itemsPresenter = GUIUtils.FindVisualChild<ItemsPresenter>(itemsControl);
                if (itemsPresenter == null)
                {
                    itemsControl.UpdateLayout();
                    itemsPresenter = GUIUtils.FindVisualChild<ItemsPresenter>(itemsControl);
                }
            }

            if (itemsPresenter is null)
                return null;

            if (VisualTreeHelper.GetChild(itemsPresenter, 0) is not VirtualizingStackPanel itemsHostPanel)
                return null;

            int index = itemsControl.Items.IndexOf(node);
            if (index < 0)
            {
                return null;
            }

            // Scrolling the index into view makes the panel create its container, which
            // ContainerFromIndex then returns.
            bringIndexIntoViewMI?.Invoke(itemsHostPanel, new object[] { index });
            if (itemsControl.ItemContainerGenerator.ContainerFromIndex(index) is TreeViewItem res)
            {
                return res;
            }

            return null;
        }

        /// <summary>
        /// Depth-first search through existing containers: this level first, then each child
        /// container's generator, then that child's subtree. Nothing is expanded, so items under
        /// collapsed or unrealized branches are not found.
        /// </summary>
        private static TreeViewItem ContainerFromItem(ItemsControl itemsControl, object item)
        {
            var containerGenerator = itemsControl.ItemContainerGenerator;
            if (containerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                return tvi;

            foreach (var subItem in containerGenerator.Items)
            {
                var subItemContainer = containerGenerator.ContainerFromItem(subItem) as TreeViewItem;
                if (subItemContainer is not null)
                {
                    tvi = subItemContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

                    if (tvi is not null)
                        return tvi;

                    tvi = ContainerFromItem(subItemContainer, item);
                    if (tvi is not null)
                        return tvi;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order walk that yields each item and then, when its container exists and is
        /// expanded, that item's children in the same way, matching top-to-bottom display order.
        /// </summary>
        private IEnumerable<object> GetItems(ItemContainerGenerator containerGenerator)
        {
            foreach (var item in containerGenerator.Items)
            {
                yield return item;

                var tvi = containerGenerator.ContainerFromItem(item) as TreeViewItem;

                if (tvi?.IsExpanded == true)
                    foreach (var child in GetItems(tvi.ItemContainerGenerator))
                        yield return child;
            }
        }
    }
}
