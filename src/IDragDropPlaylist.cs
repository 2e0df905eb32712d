using System.Collections;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Implemented by the host's list behind a WPFListBox with drag and drop.
    /// </summary>
    public interface IDragDropPlaylist
    {
        /// <summary>
        /// Moves (or inserts) the dropped items so that they start at insertIndex, counted in the
        /// list as it was before the drop.
        /// </summary>
        void DropItems(IList items, int insertIndex);
    }
}
