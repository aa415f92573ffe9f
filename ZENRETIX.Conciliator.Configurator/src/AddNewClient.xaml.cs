/*
 * Collects a new client's ID, certificate text and DMZ flag in a dialog. When every check passes,
 * it writes them into the shared UILogic object and closes. The constructor sets up the window and
 * decides whether the DMZ option is offered. The Apply handler hands results back only through
 * UILogic's AddDMZ, NewClient and NewCertificate properties. Setup errors are rethrown with
 * assembly, class and method names prepended, while click errors are only logged, so the window
 * stays open.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    ///
    /// <summary xml:space="preserve">AddNewClient</summary>
    ///
    public partial class AddNewClient : Window
    {
        /// <summary>
        /// Receives the dialog's results in btnApply_Click, so it must be non-null before Apply is
        /// pressed.
        /// </summary>
        private UILogic mUILogic;


        public UILogic UILogic
        {
            get { return mUILogic; }
            set { mUILogic = value; }
        }

        public AddNewClient(UILogic uiLogic, bool hasDMZRights)
        {
            try
            {
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.ClientBrush;
                FieldsVisibility(hasDMZRights);
                mUILogic = uiLogic;
            }
            catch (Exception err)
            {
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                throw new Exception(errortext, err);
            }
        }

        /// <summary>
        /// When visible is true, shows the DMZ label and checkbox and ticks the box; otherwise
        /// hides both and unticks it, so a user without the right always ends with AddDMZ false.
        /// Hidden keeps the controls' layout space rather than collapsing it.
        /// </summary>
        private void FieldsVisibility(bool visible)
        {
            try
            {
                if (visible)
                {
                    lblAddDMZ.Visibility = Visibility.Visible;
                    chkAddDMZ.Visibility = Visibility.Visible;
                    chkAddDMZ.IsChecked = visible;
                }
                else
                {
                    lblAddDMZ.Visibility = Visibility.Hidden;
                    chkAddDMZ.Visibility = Visibility.Hidden;
                    chkAddDMZ.IsChecked = visible;
                }
            }
            catch (Exception err)
            {
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                throw new Exception(errortext, err);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var error = false;
                var guid = new Guid();
                var cert = "";

                try
                {
                    // The Guid constructor throws on text that is not a recognised GUID format;
                    // the catch turns that into a red field instead of an exception.
                    guid = new Guid(txtClientID.Text);
                }
                catch
                {
                    txtClientID.Foreground = Brushes.Red;
                    error = true;
                }

                // Only the length is checked, so any 40-character text is accepted, while a
                // 39-character entry marks the label red.
                if (txtCertificate.Text.Length == 40)
                {
                    cert = txtCertificate.Text;
                }
                else
                {
                    lblCertificate.Foreground = Brushes.Red;
                    error = true;
                }

                if (!error)
                {
                    // IsChecked is a nullable bool, so "True" or "False" parses back; a null state
                    // gives empty text, Parse throws, and the outer catch logs it and leaves the
                    // window open.
                    UILogic.AddDMZ = Boolean.Parse(chkAddDMZ.IsChecked.ToString());
                    UILogic.NewClient = guid;
                    UILogic.NewCertificate = cert;
                    Close();
                }
                else
                    MessageBox.Show("Client Informations are wrong, please correct it!");
            }
            catch (Exception err)
            {
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errortext);
            }
        }
    }
}
