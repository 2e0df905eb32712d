/*
 * Exposes the panel's non-public BringIndexIntoView as a public method taking an index.
 */
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class MyVirtualizingStackPanel : VirtualizingStackPanel
    {
        public void BringIntoView(int index)
        {
            this.BringIndexIntoView(index);
        }
    }
}
