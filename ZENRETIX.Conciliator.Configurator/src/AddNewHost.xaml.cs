/*
 * Dialog that collects a host ID, a certificate thumbprint and, when allowed, a DMZ flag for a new
 * host. The constructor shows the DMZ checkbox only when hasDMZRights is true. btnApply_Click
 * checks both text fields and, only when both pass, writes the values into the shared UILogic and
 * closes, so the caller reads the result from UILogic after the window is gone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Reflection;

using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Interaction logic for AddNewHost.xaml
    /// </summary>
    public partial class AddNewHost : Window
    {
        public UILogic UILogic
        {
            get { return mUILogic; }
            set { mUILogic = value; }
        }
        UILogic mUILogic;

        public AddNewHost(UILogic uiLogic, bool hasDMZRights)
        {
            try
            {
                InitializeComponent();

                rootGrid.Background = SharedConfigInfos.HostBrush;

                //Hide the DMZ Checkbox if needed
                FieldsVisibility(hasDMZRights);

                mUILogic = uiLogic;
            }
            catch (Exception ex)
            {
                // The wrapped message names its location, e.g. "Error in Assembly: <module> -->
                // Class: AddNewHost --> Method: .ctor: <message>"; a constructor reports its name
                // as .ctor.
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        /// <summary>
        /// The label and checkbox are shown or hidden together, and the box is preset to the same
        /// value. With rights it starts checked; without them it is hidden and unchecked, so Apply
        /// always stores AddDMZ as false. Hidden, unlike Collapsed, keeps the controls' space in
        /// the layout.
        /// </summary>
        private void FieldsVisibility(bool visible)
        {
            try
            {
                //Visualize
                if (visible)
                {
                    lblAddDMZ.Visibility = Visibility.Visible;
                    chkAddDMZ.Visibility = Visibility.Visible;

                    chkAddDMZ.IsChecked = visible;
                }
                //Hide
                else
                {
                    lblAddDMZ.Visibility = Visibility.Hidden;
                    chkAddDMZ.Visibility = Visibility.Hidden;

                    chkAddDMZ.IsChecked = visible;
                }
            }
            catch(Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                
                bool error = false;

                Guid guid = new Guid();
                try
                {
                    // Empty or badly formed text throws here, and the catch marks the label red
                    // instead of leaving the handler.
                    guid = new Guid(txtHostID.Text);
                }
                catch
                {
                    lblHostID.Foreground = Brushes.Red;
                    error = true;
                }

                string certThumb = "";
                // Only the length is checked, so any 40-character text passes. Both fields are
                // checked before the decision, so both labels can turn red in one click.
                if (txtCertificate.Text.Length == 40) certThumb = txtCertificate.Text;
                else
                {
                    lblCertificate.Foreground = Brushes.Red;
                    error = true;
                }

                if (!error)
                {
                    // IsChecked is a nullable bool; True and False survive ToString and Parse. A
                    // null state gives an empty string, Parse throws, the outer catch logs it, and
                    // UILogic is left untouched with the window still open.
                    mUILogic.AddDMZ = bool.Parse(chkAddDMZ.IsChecked.ToString());

                    mUILogic.NewHost = guid;
                    mUILogic.NewCertificate = certThumb;
                    // Close without a DialogResult means a ShowDialog caller gets false here just
                    // as on cancel, and must look at UILogic to see what was applied.
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Host Informations are wrong, please correct it!");
                }
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
        }
    }
}
