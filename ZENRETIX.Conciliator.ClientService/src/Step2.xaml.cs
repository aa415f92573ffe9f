/*
 * Shows a WPF window that asks for a password. On load it sets its icon and a picture from image
 * files under the application's base directory. Next copies the PasswordBox text into Password and
 * closes the window, while Cancel closes it without touching Password, so Password stays null
 * after Cancel unless it was set before. CreateIcon and CreateImage wrap load failures in an
 * exception that carries the method context, and Window_Loaded logs it. Each handler logs its own
 * errors instead of letting them reach WPF.
 */
namespace ZENRETIX.Conciliator.ClientService
{
    using ZENRETIX.Conciliator.UtilityLayer;
    using System;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for Step2.xaml
    /// </summary>
    public partial class Step2 : Window
    {
        #region Declarations
        /// <summary>
        /// Null until btnNext_Click or the Password setter assigns it.
        /// </summary>
        string mPassword;

        #endregion

        #region Public Properties

        public string Password
        {
            get
            {
                return mPassword;
            }
            set
            {
                mPassword = value;
            }
        }

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public Step2()
        {
            // A failure in InitializeComponent is logged and the constructor still returns,
            // leaving a window whose named controls may be unset.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Window Load Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both images load in one try block, so a missing icon file also skips the
                // picture; the failure is logged and the window still opens.
                Icon = CreateIcon(Thread.GetDomain().BaseDirectory + "\\Images\\satellite.ico");

                this.image1.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\CertWizard.png");
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Create Icon
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private BitmapFrame CreateIcon(string path)
        {
            BitmapFrame oBitmapFrame = null;

            try
            {
                // RelativeOrAbsolute accepts the absolute path that Window_Loaded builds as well
                // as a relative one.
                var uri = new Uri(path, UriKind.RelativeOrAbsolute);

                oBitmapFrame = BitmapFrame.Create(uri);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                // The new message carries the method context plus the original text through {3},
                // and the original exception stays as InnerException; Window_Loaded logs only this
                // Message.
                throw new Exception(sMessage, ex);
            }

            return oBitmapFrame;
        }

        /// <summary>
        /// Create Image
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private BitmapImage CreateImage(string path)
        {
            BitmapImage oBitmapImage = null;

            try
            {
                oBitmapImage = new BitmapImage();
                oBitmapImage.BeginInit();
                // Uri(string) without a UriKind requires an absolute path, so a relative one
                // throws UriFormatException here, which is wrapped below.
                oBitmapImage.UriSource = new Uri(path);
                oBitmapImage.EndInit();
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                throw new Exception(sMessage, ex);
            }

            return oBitmapImage;
        }

        /// <summary>
        /// Next Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;

                // Copied before Close so that Password still holds the text once the window has
                // closed.
                mPassword = this.txtPassword.Password;

                Close();

                this.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                // Restores the normal cursor that the success path sets after Close.
                this.Cursor = Cursors.Arrow;
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Cancel Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closes without reading txtPassword, so Password keeps whatever value it had
                // before.
                Close();
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }
    }
}
