/*
 * List item container that tracks whether the topmost element under the cursor belongs to this
 * item rather than to a nested ListBoxItem or to nothing. IsMouseReallyOver is computed on enter
 * by hit-testing the current screen cursor position, and it is cleared on leave.
 * RefreshIsMouseReallyOver recomputes it on demand. When WPFListViewBase passes true for
 * selectItemOnMouseUp, pressing an already selected item leaves the selection untouched until the
 * button is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    public class WPFListViewBaseItem : ListViewItem
    {
        #region IsMouseReallyOver
        public bool IsMouseReallyOver
        {
            get { return (bool)GetValue(IsMouseReallyOverProperty); }
            set { SetValue(IsMouseReallyOverProperty, value); }
        }

        public static readonly DependencyProperty IsMouseReallyOverProperty =
                DependencyProperty.Register("IsMouseReallyOver", typeof(bool), typeof(WPFListViewBaseItem));
        #endregion IsMouseReallyOver

        /// <summary>
        /// Set on mouse down only when the base handler already ran, so the following mouse up
        /// knows not to run it a second time.
        /// </summary>
        private bool selected;
        private bool selectItemOnMouseUp = false;

        public WPFListViewBaseItem()
        {
        }

        public WPFListViewBaseItem(bool selectItemOnMouseUp)
        {
            this.selectItemOnMouseUp = selectItemOnMouseUp;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            Win32Structures.POINT pt;
            User32.GetCursorPos(out pt);
            var relativePosition = this.PointFromScreen(new Point(pt.x, pt.y));
            // InputHitTest returns the topmost hit element, and its nearest ListBoxItem ancestor
            // must be this item. A cursor over a nested item, or outside this visual, yields
            // false.
            var hitTestRes = this.InputHitTest(relativePosition) as DependencyObject;
            ListBoxItem listBoxItem = hitTestRes == null ? null : hitTestRes.FindVisualAncestorByType<ListBoxItem>();
            IsMouseReallyOver = (listBoxItem == this);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            IsMouseReallyOver = false;
        }

        /// <summary>
        /// Same computation as OnMouseEnter, but a failure in the Win32 call, the coordinate
        /// conversion or the hit test leaves the value false. Setting the property is tried twice,
        /// and a second failure is ignored.
        /// </summary>
        internal void RefreshIsMouseReallyOver()
        {
            bool isMouseReallyOver = false;
            Win32Structures.POINT pt;
            try
            {
                User32.GetCursorPos(out pt);
                var relativePosition = this.PointFromScreen(new Point(pt.x, pt.y));
                var hitTestRes = this.InputHitTest(relativePosition) as DependencyObject;
                ListBoxItem listBoxItem = hitTestRes == null ? null : hitTestRes.FindVisualAncestorByType<ListBoxItem>();
                isMouseReallyOver = (listBoxItem == this);
            }
            catch (Exception)
            {
            }

            try
            {
                IsMouseReallyOver = isMouseReallyOver;
            }
            catch (Exception)
            {
                try
                {
                    IsMouseReallyOver = isMouseReallyOver;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// In mouse-up mode, an already selected item skips the base handler, so the current
        /// selection is left unchanged on press. An unselected item is selected at once by the base
        /// handler, and selected records that.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (selectItemOnMouseUp)
            {
                selected = false;
                if (!IsSelected)
                {
                    base.OnMouseLeftButtonDown(e);
                    selected = true;
                }
            }
            else
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// If the press did not select, because the item was already selected, the base mouse-down
        /// handler runs now and applies the normal click selection on release. The base mouse-up
        /// handler is never called in this mode.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (selectItemOnMouseUp)
            {
                if (!selected)
                {
                    // handle mouse down & mouse up & no move as a single press and selects the item
                    base.OnMouseLeftButtonDown(e);
                }
                selected = false;
            }
            else
            {
                base.OnMouseLeftButtonUp(e);
            }
        }
    }
}
