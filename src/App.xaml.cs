using System.Windows;

namespace DraroDor;

public partial class App : Application
{
}
