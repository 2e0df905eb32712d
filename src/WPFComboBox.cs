/*
 * Extends ComboBox with two dependency properties: a flag that defaults to false and a popup
 * width. Nothing in this class reads either property, so they have an effect only where a
 * template, style or binding uses them.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class WPFComboBox : ComboBox
    {
        public static readonly DependencyProperty SetWidthOfPopupToManualProperty =
            DependencyProperty.Register("SetWidthOfPopupToManual", typeof(bool), 
			typeof(WPFComboBox),new FrameworkPropertyMetadata(false));
        public bool SetWidthOfPopupToManual
        {
            get { return (bool)GetValue(SetWidthOfPopupToManualProperty); }
            set { SetValue(SetWidthOfPopupToManualProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so WidthOfPopup defaults to 0.0.
        /// </summary>
        public static readonly DependencyProperty WidthOfPopupProperty =
                                    DependencyProperty.Register("WidthOfPopup", typeof(double), typeof(WPFComboBox));
        public double WidthOfPopup
        {
            get { return (double)GetValue(WidthOfPopupProperty); }
            set { SetValue(WidthOfPopupProperty, value); }
        }
    }
}
