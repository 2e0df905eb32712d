/*
 * Pushes an attached bool onto a ToggleButton's IsChecked whenever the attached value changes.
 * Other element types ignore it, and changes made on the button are not written back to the
 * attached value.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BelsaTra.GarmeRix;

public class ToggleButtonExtender
{
    /// <summary>
    /// No default is given, so the value starts as false; setting false first triggers no change
    /// and leaves IsChecked as it was.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached("IsChecked",
                                                                                                      typeof (bool),
                                                                                                      typeof (ToggleButtonExtender),
                                                                                                      new PropertyMetadata(OnChanged));

    public static bool GetIsChecked(DependencyObject obj)
    {
        return (bool) obj.GetValue(IsCheckedProperty);
    }

    public static void SetIsChecked(DependencyObject obj, bool value)
    {
        obj.SetValue(IsCheckedProperty, value);
    }

    private static void OnChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
        if (o is ToggleButton tb) {
            tb.IsChecked = (bool?)args.NewValue;
        }
    }
}
