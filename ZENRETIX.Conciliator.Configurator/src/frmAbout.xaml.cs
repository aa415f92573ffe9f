using System.Reflection;
using System.Windows;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// About box of the configurator and the importer (this one source is compiled into both):
    /// names the running program and its version.
    /// </summary>
    public partial class frmAbout : Window
    {
        public frmAbout()
        {
            InitializeComponent();
            AssemblyName name = Assembly.GetEntryAssembly().GetName();
            lblVersion.Text = name.Name + " " + name.Version;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
