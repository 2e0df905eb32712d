/*
 * Control placed as a WPFPopup's child. It takes its look from a default style keyed on its own
 * type. Once the template is applied, buttons named TopCloseButton and BottomCloseButton are wired
 * to close the popup that created it.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class WPFPopupChild : Control
    {
        #region Properties
        public WPFPopup ParentPopup { get; }
        #endregion // Properties

        #region Methods

        #region Constructors
        static WPFPopupChild()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFPopupChild), new FrameworkPropertyMetadata(typeof(WPFPopupChild)));
        }

        public WPFPopupChild(WPFPopup parentPopup) // constructor
        {
            this.ParentPopup = parentPopup;
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // search for the close buttons & add event handler
            Button closeTopButton = Template.FindName("TopCloseButton", this) as Button;
            // Either button may be absent from the template, and an absent one is simply not
            // wired.
            if (null != closeTopButton)
            {
                closeTopButton.Click += CloseButton_Click;
            }
            Button closeBottomButton = Template.FindName("BottomCloseButton", this) as Button;
            if (null != closeBottomButton)
            {
                closeBottomButton.Click += CloseButton_Click;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the popup passed to the constructor.
            ParentPopup.IsOpen = false;
        }

        #endregion // Methods
    }
}
