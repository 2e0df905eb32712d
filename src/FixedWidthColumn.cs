using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix;

/// <summary>
/// The first width other than Auto (NaN) that reaches coercion is stored and returned from then
/// on, so dragging or setting Width later has no effect.
/// </summary>
public class FixedWidthColumn : GridViewColumn
{
    static FixedWidthColumn()
    {
        WidthProperty.OverrideMetadata(typeof(FixedWidthColumn), 
                                       new FrameworkPropertyMetadata(null, OnCoerceWidth));
    }

    private static object OnCoerceWidth(DependencyObject depObject, object baseValue)
    {
        if (depObject is FixedWidthColumn fwc) {
            // Only the first width gets here. Setting Width from inside coercion coerces again, but
            // fixedWidth is already set, so it does not recurse; NaN would, so it is not stored.
            if (double.IsNaN(fwc.fixedWidth) && !double.IsNaN((double)baseValue)) {
                fwc.fixedWidth = (double)baseValue;
                fwc.Width      = fwc.fixedWidth;
            }

            return fwc.fixedWidth;
        }

        return baseValue;
    }

    private double fixedWidth = double.NaN;
}
