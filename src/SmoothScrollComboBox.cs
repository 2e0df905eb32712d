using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Unlike stock WPF ComboBox, this one doesn't have resource leaks when used with smooth scrolling (CanContentScroll=True).
    /// </summary>
    public class SmoothScrollComboBox : ComboBox
    {
        /// <summary>
        /// Turns off item scrolling in the drop-down so it scrolls by pixel, and hides the scroll
        /// viewer's context menu; skipped if the template has no such popup or scroll viewer.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Popup") is Popup popup &&
                GUIUtils.FindVisualChild<ScrollViewer>(popup.Child) is ScrollViewer scrollViewer)
            {
                scrollViewer.CanContentScroll = false;
                scrollViewer.ContextMenuOpening += (obj, e) => { e.Handled = true; };
            }
        }
    }
}
