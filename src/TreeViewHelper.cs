/*
 * Adds a bindable SelectedItem attached property to TreeView and keeps it in step with the tree's
 * own selection in both directions. Setting the property selects or clears the matching container,
 * and the tree's SelectedItemChanged writes its new selection back into the property. A per-tree
 * behavior owns the event subscription and is created by attachTreeView or on the first change of
 * the property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
namespace BelsaTra.GarmeRix
{
    public static class TreeViewHelper
    {
        /// <summary>
        /// Helper to set Attached Property.
        /// </summary>
        public static void SetSelectedItem(TreeView treeView, object obj)
        {
            treeView.SetValue(SelectedItemProperty, obj);
        }

        /// <summary>
        /// Helper to get attached property.
        /// </summary>
        public static object GetSelectedItem(TreeView treeView)
        {
            return treeView.GetValue(SelectedItemProperty);
        }

        // Using a DependencyProperty as the backing store for SelectedItem.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.RegisterAttached("SelectedItem", typeof(object), typeof(TreeViewHelper), new UIPropertyMetadata(null, SelectedItemPropertyChanged));

        /// <summary>
        /// At most one behavior per tree view, keyed by the tree, held no longer than the tree.
        /// </summary>
        private static ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior> behaviors = new ConditionalWeakTable<DependencyObject, TreeViewSelectedItemBehavior>();

        /// <summary>
        /// A second call for the same tree does nothing, so the event is subscribed once per tree.
        /// </summary>
        public static void attachTreeView(TreeView treeView)
        {
            if (!behaviors.TryGetValue(treeView, out _))
                behaviors.Add(treeView, new TreeViewSelectedItemBehavior(treeView));
        }

        /// <summary>
        /// Runs only when the value changes, so with the default null a tree gets its behavior here
        /// only after a non-null value is set; elements that are not a TreeView are ignored.
        /// </summary>
        private static void SelectedItemPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TreeView tv = obj as TreeView;
            if (tv == null)
                return;

            attachTreeView(tv);

            // attachTreeView above guarantees an entry, so behavior is not null here.
            behaviors.TryGetValue(obj, out var behavior);
            behavior.SetTreeViewSelectedItem(e.NewValue);
        }

        private class TreeViewSelectedItemBehavior
        {
            readonly TreeView _treeView;
            public TreeViewSelectedItemBehavior(TreeView treeView)
            {
                _treeView = treeView;
                _treeView.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(OnSelectedItemChanged);
            }

            internal void SetTreeViewSelectedItem(object obj)
            {
                // Unsubscribed while IsSelected is changed, so the tree's resulting
                // SelectedItemChanged does not write back into the property mid-update; it is
                // resubscribed at the end.
                _treeView.SelectedItemChanged -= new RoutedPropertyChangedEventHandler<object>(OnSelectedItemChanged);

                if (obj != null)
                {
                    // Looks only in the tree view's own generator; if no container exists there
                    // for obj, the selection is left as it is.
                    var tvi = (TreeViewItem) _treeView.ItemContainerGenerator.ContainerFromItem(obj);

                    if (tvi is not null)
                        tvi.IsSelected = true;
                }
                else
                {
                    if (_treeView.SelectedItem is not null)
                    {
                        var tvi = (TreeViewItem) _treeView.ItemContainerGenerator.ContainerFromItem(_treeView.SelectedItem);

                        if (tvi is not null)
                            tvi.IsSelected = false;
                    }
                }

                _treeView.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(OnSelectedItemChanged);
            }

            /// <summary>
            /// Goes through SetSelectedItem, so when the value changes, the property callback runs
            /// SetTreeViewSelectedItem on the item that is already selected.
            /// </summary>
            private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
            {
                SetSelectedItem(_treeView, e.NewValue);
            }
        }

    }
}
