using System.Windows;

namespace AuraTakt
{
    /// <summary>
    /// Application entry point class for WPF desktop app
    /// </summary>
    public partial class App : Application
    {
    }
}
