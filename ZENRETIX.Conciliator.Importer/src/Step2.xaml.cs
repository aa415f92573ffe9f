using System;
using System.Reflection;
using System.Windows;

using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Importer
{
    /// <summary>
    /// The importer's first window: the package to import is chosen here; Next hands this window
    /// to Step3, which reads txtFilename and can come back with Back.
    /// </summary>
    public partial class Step2 : Window
    {
        public Step2()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Conciliator packages (*.ccf;*.hcf;*.fcf;*.dcf;*.acf)|*.ccf;*.hcf;*.fcf;*.dcf;*.acf";
            if (dialog.ShowDialog(this) == true)
                txtFilename.Text = dialog.FileName;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Step3 step3 = new Step3();
                step3.Step2 = this;
                step3.Show();
                this.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                string errMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMessage);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
