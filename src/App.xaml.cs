using System.Windows;

namespace DriverUpdater;

public partial class App : Application
{
}
