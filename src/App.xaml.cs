using System.Windows;

namespace PrireTo.Windows;

public partial class App : Application
{
}
