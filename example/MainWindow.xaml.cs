/*
 * Builds a demo window whose list box shows a twenty-track playlist that can be reordered by
 * dragging and is served by a command menu. The menu's related items are the list box's selected
 * items, so its click handlers act on the current selection. The Show and Remove handlers read
 * those items from the clicked menu item, and a third handler opens a modal dialog. Playlist turns
 * a drop into a move of the dragged tracks.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BelsaTra.GarmeRix;
using BelsaTra.GarmeRix.CommandMenuFramework;

namespace GarmeRixExample
{
    public partial class MainWindow : WPFWindow
    {
        private readonly Playlist playlist = new Playlist();

        public MainWindow()
        {
            InitializeComponent();
            for (int i = 1; i <= 20; i++)
            {
                playlist.Add($"Track {i}");
            }
            tracks.ItemsSource = playlist;
            // Drops on the list box are passed to this playlist's DropItems.
            tracks.SetIDragDropPlaylist(playlist);
            tracksMenu.RelatedItemsSource = tracks.SelectedItems;
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            // The related items are the selected tracks, so the first one is a string.
            MessageBox.Show(this, (string)((CommandMenuItem)sender).FirstRelatedItem);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // ToList snapshots the tracks before removing any, since each removal also drops the
            // track from the selection that feeds the menu.
            foreach (string track in ((CommandMenuItem)sender).RelatedItems.ToList())
            {
                playlist.Remove(track);
            }
        }

        private void OpenDialog_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WPFDialog
            {
                Owner = this,
                Title = "A dialog",
                Content = "Close me with OK or Cancel.",
                ContentMargin = new Thickness(12),
                OkContent = "OK",
                CancelContent = "Cancel",
                Width = 300,
                Height = 180,
                ResizeMode = ResizeMode.CanResize,
            };
            // ShowDialog blocks until the dialog closes, then its nullable result is shown as
            // text.
            MessageBox.Show(this, $"DialogResult: {dialog.ShowDialog()}");
        }

        /// <summary>
        /// The list behind the tracks list box; a drop moves the dragged tracks.
        /// </summary>
        private class Playlist : ObservableCollection<string>, IDragDropPlaylist
        {
            public void DropItems(IList items, int insertIndex)
            {
                var moved = items.Cast<string>().ToList();
                // insertIndex counts the list before the drop, so the moved tracks above it shift it.
                insertIndex -= moved.Count(track => IndexOf(track) < insertIndex);
                // E.g. with Track 1 to 5, dropping Track 2 and 3 at index 5: both lie above it, so
                // insertIndex becomes 3. After removal three tracks remain, and the moved ones
                // land at 3 and 4, keeping their order.
                foreach (var track in moved)
                {
                    Remove(track);
                }
                foreach (var track in moved)
                {
                    Insert(insertIndex++, track);
                }
            }
        }
    }
}
