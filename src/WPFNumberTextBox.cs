using System.Windows;
using System.Windows.Input;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Text box that accepts only digits from typing, pasting and dropping.
    /// </summary>
    public class WPFNumberTextBox : WPFTextBox
    {
        /// <summary>
        /// Add event handlers
        /// </summary>
        static WPFNumberTextBox()	// static constructor
        {
            EventManager.RegisterClassHandler(typeof(WPFNumberTextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler((sender, e) =>
            {
                // Invalid pasted data is replaced by empty text rather than cancelled, so the
                // paste goes through but inserts nothing.
                if (!IsDataValid(e.DataObject))
                {
                    DataObject dataObject = new DataObject();

                    dataObject.SetText(string.Empty);
                    e.DataObject = dataObject;
                    e.Handled = false;
                }
            }));
        }

        protected override void OnDrop(DragEventArgs e)
        {
            e.Handled = !IsDataValid(e.Data);
            base.OnDrop(e);
        }
        protected override void OnDragOver(DragEventArgs e)
        {
            // if data is not valid, indicate that the target will not accept the data
            if (!IsDataValid(e.Data))
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
            base.OnDragOver(e);
        }
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Each typed chunk is checked on its own, not the text it would produce.
            e.Handled = !IsNumber(e.Text);
            base.OnPreviewTextInput(e);
        }
        #region Validation

        /// <summary>
        /// Check if the data in IDataObject is a positive integer
        /// </summary>
        private static bool IsDataValid(IDataObject data)
        {
            // check if dataobject contains text
            bool isDataValid = false;
            if (data != null)
            {
                string dataTxt = data.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(dataTxt?.Trim()))
                {// check if the text in dataobject is a positive integer number
                    int num = -1;
                    // Zero, negatives and values above int range are rejected; surrounding spaces
                    // are allowed by parsing.
                    return int.TryParse(dataTxt, out num) && (num > 0);
                }
            }
            return isDataValid;
        }

        /// <summary>
        /// Check if the text is an integer
        /// </summary>
        private bool IsNumber(string text)
        {
            int num = -1;
            if (int.TryParse(text, out num) && (num >= 0))
            {
                // A typed zero is accepted only if the box already holds a positive number not
                // wholly selected, e.g. "5" becomes "50", while an empty box or fully selected
                // text cannot start with zero.
                if (num == 0)
                {
                    int allText = -1;
                    if (int.TryParse(Text, out allText) && !SelectedText.Equals(Text) && allText > 0)
                    {
                        return true;
                    }
                    return false;                    
                }
                return true;
            }
            return false;
        }

        #endregion
    }
}
