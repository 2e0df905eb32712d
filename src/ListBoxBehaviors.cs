/*
 * Adds an attached Autoscroll property to a ListBox. Setting it hooks a handler on the list box's
 * Items that scrolls to the top or bottom whenever items are added. The handler is kept in a
 * private attached property so that each later change can unhook it before hooking a new one, or
 * hook none for None.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Attached Autoscroll: a ListBox set to Top or Bottom scrolls there every time items are
    /// added to it; None unhooks.
    /// </summary>
    public static class ListBoxBehaviors
    {
        public enum Autoscroll
        {
            None,
            Top,
            Bottom
        }

        public static readonly DependencyProperty AutoscrollProperty = DependencyProperty.RegisterAttached("Autoscroll", typeof(Autoscroll),
            typeof(ListBoxBehaviors), new PropertyMetadata(Autoscroll.None, OnAutoscrollChanged));

        public static Autoscroll GetAutoscroll(DependencyObject obj)
        {
            return (Autoscroll)obj.GetValue(AutoscrollProperty);
        }

        public static void SetAutoscroll(DependencyObject obj, Autoscroll value)
        {
            obj.SetValue(AutoscrollProperty, value);
        }

        /// <summary>
        /// The handler hooked on a ListBox's Items, kept so that it can be unhooked.
        /// </summary>
        private static readonly DependencyProperty ItemsAddedHandlerProperty = DependencyProperty.RegisterAttached("ItemsAddedHandler",
            typeof(NotifyCollectionChangedEventHandler), typeof(ListBoxBehaviors));

        private static void OnAutoscrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a ListBox the property has no effect.
            if (!(d is ListBox listBox))
            {
                return;
            }

            INotifyCollectionChanged items = listBox.Items;
            // The old handler is unhooked first, so switching between Top and Bottom never leaves
            // two handlers firing.
            if (listBox.GetValue(ItemsAddedHandlerProperty) is NotifyCollectionChangedEventHandler oldHandler)
            {
                items.CollectionChanged -= oldHandler;
                listBox.ClearValue(ItemsAddedHandlerProperty);
            }

            // None stops here, leaving nothing hooked.
            if ((Autoscroll)e.NewValue == Autoscroll.None)
            {
                return;
            }

            NotifyCollectionChangedEventHandler handler = (s, args) =>
            {
                // Only additions scroll; removals, moves and resets leave the position alone.
                if (args.Action != NotifyCollectionChangedAction.Add)
                {
                    return;
                }

                // Any value other than Top means Bottom here, because None never hooks a handler.
                if (GetAutoscroll(listBox) == Autoscroll.Top)
                {
                    ListBoxHelper.ScrollToTop(listBox);
                }
                else
                {
                    ListBoxHelper.ScrollToBottom(listBox);
                }
            };
            items.CollectionChanged += handler;
            // Stored on the list box itself so the next change can find and unhook this exact
            // delegate.
            listBox.SetValue(ItemsAddedHandlerProperty, handler);
        }
    }
}
