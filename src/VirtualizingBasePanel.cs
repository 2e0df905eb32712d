using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Base of a host's virtualizing panel that knows its visible item range by index.
    /// </summary>
    public abstract class VirtualizingBasePanel : VirtualizingPanel
    {
        public abstract int GetFirstVisibleIndex();

        public abstract void SetFirstVisibleIndex(int index);

        public abstract int GetLastVisibleIndex();
    }
}
