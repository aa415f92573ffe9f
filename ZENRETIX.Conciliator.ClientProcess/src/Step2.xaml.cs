/*
 * Password step of a wizard window: on load it sets the window icon and header image from files
 * under the application's base directory. The Next button copies the entered password into the
 * Password property and closes the window, so a caller reads Password after the window closes.
 * Cancel closes without assigning it, so it keeps its earlier value, null by default. Event
 * handlers log exceptions instead of rethrowing, while the two image helpers wrap and rethrow so
 * the handler that called them does the logging.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.ClientService
{
    /// <summary>
    /// Interaction logic for Step2.xaml
    /// </summary>
    public partial class Step2 : Window
    {
        #region Properties
        /// <summary>
        /// Only btnNext_Click writes this field; closing by Cancel or by the title bar leaves it
        /// unchanged.
        /// </summary>
        private string mPassword;
        public string Password
        {
            get { return mPassword; }
            set { mPassword = value; }
        }
        #endregion
 
        #region Constructor
        /// <summary>
        /// If InitializeComponent fails the error is only logged, so the window object still exists
        /// but its named controls may be unset.
        /// </summary>
        public Step2()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        #endregion

        #region Event Handlers
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The icon is loaded first, so a failure there skips the image assignment as well;
                // both paths are the domain's base directory with a fixed relative part appended.
                Icon = CreateIcon(System.Threading.Thread.GetDomain().BaseDirectory +
                    @"\Images\satellite.ico"); 
                image1.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory +
                    @"\Images\CertWizard.png");
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        /// <summary>
        /// Create window icon
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private BitmapFrame CreateIcon(string path)
        {
            BitmapFrame img = null;
            try
            {
                // RelativeOrAbsolute accepts a relative path as well as an absolute one, unlike
                // the Uri(string) constructor used in CreateImage.
                Uri uri = new Uri(path, UriKind.RelativeOrAbsolute);
                img = BitmapFrame.Create(uri);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                // The formatted context becomes the message of a new exception that keeps the
                // original as InnerException; Window_Loaded catches and logs it.
                throw new Exception(msg, ex);
            }

            return img;
        }

        /// <summary>
        /// create window image
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private BitmapImage CreateImage(string path)
        {
            BitmapImage bi = null;
            try
            {
                bi = new BitmapImage();
                // UriSource must be set between BeginInit and EndInit; the image is set up from
                // that Uri at EndInit, so a bad path can surface there.
                bi.BeginInit();
                bi.UriSource = new System.Uri(path);
                bi.EndInit();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(msg, ex);
            }
            return bi;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The wait cursor is set back to the arrow after Close, and also in the catch, so
                // a failure does not leave it stuck.
                Cursor = Cursors.Wait;
                // Copies the PasswordBox content as a plain string into the field behind the
                // Password property.
                mPassword = txtPassword.Password;

                Close();
                Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Arrow;
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        #endregion
    }
}
