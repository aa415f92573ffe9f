/*
 * Shows a window that collects a client Guid and a 40-character certificate string, then hands
 * both to the shared UILogic object passed in at construction. Apply writes NewClient and
 * NewCertificate only when both inputs pass their checks, then closes the window. Otherwise it
 * turns the failing labels red and shows a message. Constructor failures are rethrown with
 * context; click failures are only logged.
 */
using ZENRETIX.Conciliator.UtilityLayer;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
namespace ZENRETIX.Conciliator.Configurator
{
    public partial class AddNewConfigurator : Window
    {
        private UILogic mUILogic;
        /// <summary>
        /// The Apply handler dereferences this property, so a null passed to the constructor
        /// surfaces there as an exception that is caught and logged.
        /// </summary>
        public UILogic UILogic
        { get { return mUILogic; } set { mUILogic = value; } }
        public AddNewConfigurator(UILogic uiLogic)
        {
            try
            {
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DMZClientBrush;
                mUILogic = uiLogic;
            }
            catch (Exception ex)
            {
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string exMessage = string.Format(format,
                            Assembly.GetExecutingAssembly().ManifestModule.Name,
                            MethodBase.GetCurrentMethod().DeclaringType.Name,
                            MethodBase.GetCurrentMethod().Name,
                            ex.Message);

                // The original exception is kept as the inner exception, so its stack trace is not
                // lost.
                throw new Exception(exMessage, ex);
            }
        }
        void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Guid clientID;
                string certificate;
                bool error = false;

                // These defaults are never written to UILogic, because any failed check leaves
                // error true.
                clientID = new Guid();
                certificate = "";

                try
                {
                    // The Guid constructor throws on text it cannot parse, such as an empty box,
                    // and any such exception marks the label red.
                    clientID = new Guid(this.txtClientID.Text);
                }
                catch
                {
                    this.lblClientID.Foreground = Brushes.Red;
                    error = true;
                }

                // Only the length is checked: exactly 40 characters of any content pass, while 39
                // or 41 fail.
                if (this.txtCertificate.Text.Length == 40)
                {
                    certificate = this.txtCertificate.Text;
                }
                else
                {
                    this.lblCertificate.Foreground = Brushes.Red;
                    error = true;
                }

                // Both checks run before this point, so one click marks every bad field at once.
                if (error == false)
                {
                    this.UILogic.NewClient = clientID;
                    this.UILogic.NewCertificate = certificate;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Client Informations are wrong, please correct it!");
                }


            }
            catch (Exception ex)
            {
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string exMessage = string.Format(format,
                Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                // The exception is logged and swallowed here, so the window stays open.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, exMessage);

            }
        }
    }
}
