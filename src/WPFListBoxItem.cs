/*
 * A list item that can postpone selection to mouse-up and that tracks by hit-testing whether the
 * cursor is really over it. Mouse enter hit-tests at the cursor, mouse leave clears the flag, and
 * each change of IsMouseReallyOver raises a direct routed event. Mouse-up selection is switched
 * off while a child is in edit mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
	public class WPFListBoxItem : ListBoxItem, InplaceEditManager.ListBoxItemEditableContainer
	{
		/// <summary>
		/// Defaults to mouse-up selection; WPFListBox passes its own SelectItemsOnMouseUp instead.
		/// </summary>
		public WPFListBoxItem(): this(true)
		{
		}

		public WPFListBoxItem(bool selectItemOnMouseUp)
		{
			this.selectItemOnMouseUp = selectItemOnMouseUp;
		}

		#region IsMouseReallyOver
		public static readonly DependencyProperty IsMouseReallyOverProperty =
			DependencyProperty.Register("IsMouseReallyOver", typeof(bool), typeof(WPFListBoxItem), 
			new PropertyMetadata(false, new PropertyChangedCallback((d, e) => { (d as WPFListBoxItem).RaiseEvent(new RoutedEventArgs(IsMouseReallyOverChangedEvent)); })));

		public bool IsMouseReallyOver
		{
			get { return (bool)GetValue(IsMouseReallyOverProperty); }
			set { SetValue(IsMouseReallyOverProperty, value); }
		}
		#endregion IsMouseReallyOver

		public static readonly RoutedEvent IsMouseReallyOverChangedEvent = EventManager.RegisterRoutedEvent("IsMouseReallyOverChanged",
			RoutingStrategy.Direct,	typeof(RoutedEventHandler), typeof(WPFListBoxItem));

		public event RoutedEventHandler IsMouseReallyOverChanged
		{
			add{ AddHandler(IsMouseReallyOverChangedEvent, value);	}
			remove{ RemoveHandler(IsMouseReallyOverChangedEvent, value);}
		}

		protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
		{
			RefreshIsMouseReallyOver();
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			IsMouseReallyOver = false;
		}

		internal void RefreshIsMouseReallyOver()
		{
			// The item counts as under the cursor only when the topmost element there resolves,
			// through FindVisualAncestorByType, to this item; a nested item, an empty hit or an
			// exception gives false.
			bool isReallyOver = false;
			Win32Structures.POINT pos = new Win32Structures.POINT();
			try
			{
				User32.GetCursorPos(out pos);
				var rowUnderCursor = this.InputHitTest(this.PointFromScreen(new System.Windows.Point(pos.x, pos.y))) as DependencyObject;
				isReallyOver = (rowUnderCursor == null ? null : GUIUtils.FindVisualAncestorByType<WPFListBoxItem>(rowUnderCursor)) == this;

			}
			catch (Exception) 
			{
			}

			// Errors while setting are swallowed after one retry, so a failure leaves the previous
			// value in place.
			try
			{
				IsMouseReallyOver = isReallyOver;
			}
			catch (Exception) 
			{
				try
				{
					IsMouseReallyOver = isReallyOver;
				}
				catch (Exception) 
				{
				}
			}
		}
	
		private bool temporaryDisableSelectItemOnMouseUp;
		private bool selectItemOnMouseUp;
		private bool selected;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Pressing an unselected item selects it at once and records that in selected;
            // pressing an already selected item does nothing yet, so a multi-selection stays
            // intact until release.
            if (selectItemOnMouseUp && !temporaryDisableSelectItemOnMouseUp) 
            {
                selected = false;
                if (!IsSelected)
                {
                    base.OnMouseLeftButtonDown(e);
                    selected = true;
                }
            }
            else
                base.OnMouseLeftButtonDown(e);
        
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (selectItemOnMouseUp && !temporaryDisableSelectItemOnMouseUp)
            {
                // For the deferred case, the selection logic runs here by calling the base
                // mouse-down handler; selected is then reset for the next press.
                if(!selected)
                    base.OnMouseLeftButtonDown(e);
                selected = false;
            }
            else
                base.OnMouseLeftButtonUp(e);
        }


		/// <summary>
		/// While true, both mouse handlers fall back to the base behaviour.
		/// </summary>
		public void childEntersInEditMode(bool edit)
		{
			temporaryDisableSelectItemOnMouseUp = edit;
		}
	}

}
