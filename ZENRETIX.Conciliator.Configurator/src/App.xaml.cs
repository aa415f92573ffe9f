using System.Windows;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// The configurator's start: opens frmMain.
    /// </summary>
    public partial class App : Application
    {
    }
}
