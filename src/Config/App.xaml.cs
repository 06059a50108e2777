using System.Windows;

namespace Talrenia.Printing.Client.Config;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Startup window is set by StartupUri in App.xaml.
    /// </summary>
    public App() : base()
    {
    }
}
