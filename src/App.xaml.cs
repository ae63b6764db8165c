using System.Windows;

namespace TelsaVex.Client;

public partial class App : Application
{
}
