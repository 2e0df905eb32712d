/*
 * TextBox subclass that adds no members and behaves as a TextBox.
 */
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class WPFTextBox : TextBox
    {
    }
}
