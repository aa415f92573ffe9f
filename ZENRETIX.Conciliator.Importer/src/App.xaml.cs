using System.Windows;

namespace ZENRETIX.Conciliator.Importer
{
    /// <summary>
    /// The importer's start: opens Step2, where the package is chosen.
    /// </summary>
    public partial class App : Application
    {
    }
}
