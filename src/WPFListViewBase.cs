/*
 * Extends ListView in three ways. Double-clicks that land outside any item row are swallowed. Item
 * containers are created as WPFListViewBaseItem instances that carry the SelectItemsOnMouseUp
 * setting. Measure and arrange passes run through ProfileHelper.Profile. The setting is read as
 * each container is created, so changing it later only affects containers created afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    public class WPFListViewBase : ListView
    {
        #region SelectItemsOnMouseUp
        /// <summary>
        /// Registered as attached but exposed through an instance wrapper. It defaults to false, so
        /// items select on mouse down unless it is turned on.
        /// </summary>
        public static readonly DependencyProperty SelectItemsOnMouseUpProperty =
            DependencyProperty.RegisterAttached("SelectItemsOnMouseUp", typeof(bool), typeof(WPFListViewBase), new PropertyMetadata(false));

        public bool SelectItemsOnMouseUp
        {
            get { return (bool)GetValue(SelectItemsOnMouseUpProperty); }
            set { SetValue(SelectItemsOnMouseUpProperty, value); }
        }
        #endregion SelectItemsOnMouseUp

        public WPFListViewBase()
        {
            PreviewMouseDoubleClick += WPFListViewBase_PreviewMouseDoubleClick;
        }

        private void WPFListViewBase_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MouseEventHandlerHelper(e);
        }

        public static void MouseEventHandlerHelper(RoutedEventArgs e)
        {
            // Walks up from the element that was actually clicked. If no ListViewItem encloses it,
            // for example on empty space below the last row, the event is marked handled so it
            // goes no further.
            ListViewItem lvi = GUIUtils.FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (lvi == null)
            {
                e.Handled = true;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new WPFListViewBaseItem(SelectItemsOnMouseUp);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return ProfileHelper.Profile(nameof(MeasureOverride), this, () => base.MeasureOverride(availableSize));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return ProfileHelper.Profile(nameof(ArrangeOverride), this, () => base.ArrangeOverride(arrangeBounds));
        }
    }
}
