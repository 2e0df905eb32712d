using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
	/// <summary>
	/// Reorders a WPFListBox by dragging its selected items; the drop goes to the host's
	/// IDragDropPlaylist, and a DropPreviewAdorner marks the insert position meanwhile.
	/// </summary>
	public class WPFListBoxDragDropManager
	{
		private static readonly string DataFormat = typeof(WPFListBoxDragDropManager).FullName;

		private readonly WPFListBox listBox;
		private readonly IDragDropPlaylist playlist;
		private Point? dragStartPoint;
		private bool dragInProgress;
		private DropPreviewAdorner dropPreview;

		public WPFListBoxDragDropManager(WPFListBox listBox, IDragDropPlaylist playlist)
		{
			this.listBox = listBox;
			this.playlist = playlist;
		}

		public void EnableDragAndDrop(bool enable)
		{
			listBox.AllowDrop = enable;
			// Unhooked first, so enabling twice does not hook twice.
			listBox.PreviewMouseLeftButtonDown -= ListBox_PreviewMouseLeftButtonDown;
			listBox.PreviewMouseMove -= ListBox_PreviewMouseMove;
			listBox.DragOver -= ListBox_DragOver;
			listBox.DragLeave -= ListBox_DragLeave;
			listBox.Drop -= ListBox_Drop;
			if (enable)
			{
				listBox.PreviewMouseLeftButtonDown += ListBox_PreviewMouseLeftButtonDown;
				listBox.PreviewMouseMove += ListBox_PreviewMouseMove;
				listBox.DragOver += ListBox_DragOver;
				listBox.DragLeave += ListBox_DragLeave;
				listBox.Drop += ListBox_Drop;
			}
		}

		public bool IsDragAndDropInProgress()
		{
			return dragInProgress;
		}

		private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A drag can only start on an item.
			dragStartPoint = GUIUtils.FindVisualAncestorByType<ListBoxItem>(e.OriginalSource as DependencyObject) != null
				? e.GetPosition(listBox)
				: (Point?)null;
		}

		private void ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (dragStartPoint == null || dragInProgress)
			{
				return;
			}
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				dragStartPoint = null;
				return;
			}

			Vector moved = e.GetPosition(listBox) - dragStartPoint.Value;
			if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
				&& Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
			{
				return;
			}

			dragStartPoint = null;
			// The selected items in list order, so that they keep their order where they land.
			IList items = listBox.SelectedItems.Cast<object>().OrderBy(listBox.Items.IndexOf).ToList();
			if (items.Count == 0)
			{
				return;
			}

			dragInProgress = true;
			try
			{
				DragDrop.DoDragDrop(listBox, new DataObject(DataFormat, items), DragDropEffects.Move);
			}
			finally
			{
				dragInProgress = false;
				RemoveDropPreview();
			}
		}

		private bool IsOwnData(DragEventArgs e)
		{
			return dragInProgress && e.Data.GetDataPresent(DataFormat);
		}

		private void ListBox_DragOver(object sender, DragEventArgs e)
		{
			e.Handled = true;
			if (!IsOwnData(e))
			{
				e.Effects = DragDropEffects.None;
				RemoveDropPreview();
				return;
			}

			e.Effects = DragDropEffects.Move;
			FindInsertIndex(e, out double insertEdge);
			if (dropPreview == null)
			{
				var layer = AdornerLayer.GetAdornerLayer(listBox);
				if (layer == null)
				{
					return;
				}
				dropPreview = new DropPreviewAdorner(listBox, listBox);
				layer.Add(dropPreview);
			}
			dropPreview.TopOffset = insertEdge;
		}

		private void ListBox_DragLeave(object sender, DragEventArgs e)
		{
			RemoveDropPreview();
		}

		private void ListBox_Drop(object sender, DragEventArgs e)
		{
			RemoveDropPreview();
			if (!IsOwnData(e))
			{
				return;
			}

			e.Handled = true;
			playlist.DropItems((IList)e.Data.GetData(DataFormat), FindInsertIndex(e, out _));
		}

		/// <summary>
		/// The index the dropped items start at: before the item under the pointer, after it in
		/// its lower half, after the last item below them all. insertEdge is that position's y,
		/// relative to the list box.
		/// </summary>
		private int FindInsertIndex(DragEventArgs e, out double insertEdge)
		{
			var item = GUIUtils.FindVisualAncestorByType<ListBoxItem>(e.OriginalSource as DependencyObject);
			int index = item == null ? -1 : listBox.ItemContainerGenerator.IndexFromContainer(item);
			if (index < 0)
			{
				index = listBox.Items.Count;
				item = listBox.ItemContainerGenerator.ContainerFromIndex(index - 1) as ListBoxItem;
				insertEdge = item == null ? 0 : item.TranslatePoint(new Point(0, item.ActualHeight), listBox).Y;
				return index;
			}

			bool after = e.GetPosition(item).Y > item.ActualHeight / 2;
			insertEdge = item.TranslatePoint(new Point(0, after ? item.ActualHeight : 0), listBox).Y;
			return after ? index + 1 : index;
		}

		private void RemoveDropPreview()
		{
			if (dropPreview != null)
			{
				AdornerLayer.GetAdornerLayer(listBox)?.Remove(dropPreview);
				dropPreview = null;
			}
		}
	}
}
