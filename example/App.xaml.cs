using System.Windows;

namespace GarmeRixExample
{
    public partial class App : Application
    {
    }
}
