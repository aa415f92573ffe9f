/*
 * A dialog that asks the user how the DMZ should be set up and writes the answer into a UILogic
 * object supplied by the caller. The caller reads that object after the window closes. The
 * constructor resets the option to Unkonwn, so closing the window without Apply leaves Unkonwn as
 * the result. Apply maps the two option controls onto DMZWizardOption values and then closes.
 */
using System;
using System.Reflection;
using System.Windows;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    public partial class DMZWizard : Window
    {
        private UILogic mUILogic;

        public UILogic UILogic
        {
            get { return mUILogic; }
            set { mUILogic = value; }
        }

        public DMZWizard(UILogic uiLogic)
        {
            try
            {
                InitializeComponent();

                // Uses the shared lazily built client brush, so this window gets the same
                // background as other client screens.
                rootGrid.Background = SharedConfigInfos.ClientBrush;

                mUILogic = uiLogic;
                // This reset means a choice made in an earlier run of the wizard on the same
                // UILogic can't survive into this run.
                this.UILogic.DMZWizard = DMZWizardOption.Unkonwn;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format(
                    "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                // Constructor failures are wrapped with context and rethrown, so the caller can't
                // get a half-built window, unlike the click handler, which only logs.
                throw new Exception(errMsg, ex);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool, so comparing with true treats both null and false
                // as not selected.
                if (optOnlyClient.IsChecked == true)
                    this.UILogic.DMZWizard = DMZWizardOption.OnlyClient;

                // This check comes second, so if both options were checked DMZAndClient wins. If
                // neither is checked, the value stays Unkonwn.
                if (optDMZ.IsChecked == true)
                    this.UILogic.DMZWizard = DMZWizardOption.DMZAndClient;

                Close();
            }
            catch (Exception ex)
            {
                string errMsg = string.Format(
                    "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                // If an exception is thrown before Close, the error is logged and the window stays
                // open.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }
    }
}
