/*
 * Extends ListBox with item containers that can select on mouse-up, a scroll behaviour forwarded
 * to ListBoxBehaviors, helpers for scrolling, measuring and selecting, and optional drag-and-drop
 * handled by a separate manager. Double-clicks that land outside any item are marked handled, and
 * each container is reset from earlier use when it is prepared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Documents;
using BelsaTra.Utils;
using System.Windows.Input;
using System.Collections;

namespace BelsaTra.GarmeRix
{

	public class WPFListBox: ListBox
	{
		protected WPFListBoxDragDropManager dragDropListBoxManager;

		#region SizeOfListItem
		public static readonly DependencyProperty SizeOfListItemProperty =
			DependencyProperty.Register("SizeOfListItem", 
			typeof(ESizeOfListItem), typeof(WPFListBox), new FrameworkPropertyMetadata(ESizeOfListItem.TwoLine,
																							FrameworkPropertyMetadataOptions.AffectsRender));
		public ESizeOfListItem SizeOfListItem 
		{
			get { return (ESizeOfListItem)GetValue(SizeOfListItemProperty); }
			set { SetValue(SizeOfListItemProperty, value); }
		}
		#endregion

		#region SelectItemsOnMouseUp

		/// <summary>
		/// Read once per container in GetContainerForItemOverride, so changing it later affects
		/// only containers created afterwards.
		/// </summary>
		public static readonly DependencyProperty SelectItemsOnMouseUpProperty =
		DependencyProperty.RegisterAttached(
			"SelectItemsOnMouseUp", typeof(bool), typeof(WPFListBox),
			new PropertyMetadata(false));

		public bool SelectItemsOnMouseUp
		{
			get { return (bool)GetValue(SelectItemsOnMouseUpProperty); }
			set { SetValue(SelectItemsOnMouseUpProperty, value); }
		}
		#endregion SelectItemsOnMouseUp

		#region ScrollBehavior
		public static readonly DependencyProperty ScrollBehaviorProperty =
							DependencyProperty.Register("ScrollBehavior", typeof(ListBoxBehaviors.Autoscroll),
							typeof(WPFListBox), new UIPropertyMetadata(ListBoxBehaviors.Autoscroll.None, OnScrollBehaviorPropertyChanged));
		/// <summary>
		/// The CLR accessors go to ListBoxBehaviors directly and bypass ScrollBehaviorProperty;
		/// values set on the dependency property reach ListBoxBehaviors through
		/// OnScrollBehaviorPropertyChanged.
		/// </summary>
		public ListBoxBehaviors.Autoscroll ScrollBehavior
		{
			get { return ListBoxBehaviors.GetAutoscroll(this); }
			set{ ListBoxBehaviors.SetAutoscroll(this, value); }
		}

		static void OnScrollBehaviorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ListBoxBehaviors.SetAutoscroll(d as WPFListBox, (ListBoxBehaviors.Autoscroll)e.NewValue);
		}
		#endregion ScrollBehavior

		public WPFListBox():base()
		{
			PreviewMouseDoubleClick += WPFListBox_PreviewMouseDoubleClick;
		}

		void WPFListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			MouseEventHandlerHelper(e);
		}

		static public void MouseEventHandlerHelper(RoutedEventArgs e)
		{
			// A Run or other Inline that isn't a Visual is not part of the visual tree, so the
			// walk climbs the logical tree until it reaches an element that is one, e.g. from a
			// Run up to its TextBlock, before the ListBoxItem search.
			DependencyObject originalSource = (DependencyObject)e.OriginalSource;
			while (originalSource != null)
			{
				if (originalSource is Inline && originalSource is System.Windows.Media.Visual == false)
				{
					originalSource = LogicalTreeHelper.GetParent(originalSource);
				}
				else
				{
					break;
				}
			}

			// A double-click outside every item, e.g. on empty space, is marked handled so it goes
			// no further.
			if (GUIUtils.FindVisualAncestorByType<ListBoxItem>(originalSource) == null)
			{ // see: http://stackoverflow.com/questions/8889042/is-double-click-event-on-listboxitems-a-bug-in-wpf
				e.Handled = true;
			}
		}



		protected override DependencyObject GetContainerForItemOverride()
		{
			return new WPFListBoxItem(SelectItemsOnMouseUp);
		}

		public double computeSizeOfItems(int count)
		{
			double retVal = 0;
			for (int index = 0; index < count; index++)
			{
				var item = ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
				if (item != null)
				{
					// Invoking an empty delegate at Loaded priority first lets queued
					// higher-priority dispatcher work, such as layout, run, so ActualHeight is
					// current. Unrealized containers come back null and add nothing; e.g. count 5
					// with three realized items sums three heights.
					item.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(delegate { }));
					retVal += item.ActualHeight;
				}
			}
			return retVal;
		}

		public void scrollToTop()
		{
			ListBoxHelper.ScrollToTop(this);
		}

		public void scrollToBottom()
		{
			ListBoxHelper.ScrollToBottom(this);
		}

		/// <summary>
		/// EnableDragAndDrop and IsDragAndDropInProgress use the manager created by
		/// SetIDragDropPlaylist, so that call must come first.
		/// </summary>
		public void EnableDragAndDrop(bool enable)
		{
			dragDropListBoxManager.EnableDragAndDrop(enable);
		}
		public bool IsDragAndDropInProgress()
		{
			return dragDropListBoxManager.IsDragAndDropInProgress();
		}
		public void SetIDragDropPlaylist(IDragDropPlaylist dragDropPlaylist)
		{
			dragDropListBoxManager = new WPFListBoxDragDropManager(this, dragDropPlaylist);
			dragDropListBoxManager.EnableDragAndDrop(true);
		}

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			var container = element as WPFListBoxItem;
			if (container != null)
			{
				// A container may be prepared again; clearing the hover flag and the adorners
				// keeps an earlier item's state from showing on the new one.
				container.IsMouseReallyOver = false;
				var layer = AdornerLayer.GetAdornerLayer(container);
				if (layer != null)
				{
					foreach (var adorner in layer.GetAdorners(container) ?? new Adorner[0])
					{
						layer.Remove(adorner);
					}
				}
			}
		}

		public bool SelectItems(IEnumerable selectedItems)
		{
			return this.SetSelectedItems(selectedItems);
		}
	}
}
