using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace BelsaTra.GarmeRix
{

    /// <summary>
    /// This class converts integer level to a Thickness structure. It is
    /// used to automatically calculate the correct indentation of items
    /// inside a TreeView (so that child items are automatically more indented
    /// than their parents).
    /// </summary>
    public class LevelToIndentConverter : IValueConverter
    {
        #region Constants
        /// <summary>
        /// Left margin per level, in device-independent units. Level 3 gives Thickness(57, 0, 0,
        /// 0).
        /// </summary>
        const double c_IndentSize = 19.0;
        #endregion Constants

        #region IValueConverter Interface
        public Object Convert(Object o, Type type,
            Object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int. A null, long or double value throws on the
            // unboxing cast.
            return new Thickness((int)o * c_IndentSize, 0, 0, 0);
        }

        public Object ConvertBack(Object o, Type type,
            Object parameter, CultureInfo culture)
        {
            // One-way only; the level cannot be recovered from a margin.
            throw new NotSupportedException();
        }
        #endregion IValueConverter Interface
    }
}
