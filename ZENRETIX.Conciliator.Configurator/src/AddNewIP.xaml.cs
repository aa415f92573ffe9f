/*
 * Dialog that shows a caller-supplied object in a property grid so a new IP entry can be filled
 * in, then accepts it with Apply. The edits live in that object itself, so this class keeps only
 * the UILogic reference and does no checking of its own before it closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;



using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

using OA = System.Runtime.InteropServices.OptionalAttribute;
using DPV = System.Runtime.InteropServices.DefaultParameterValueAttribute;
using System.Reflection;


namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Interaction logic for AddNewIP.xaml
    /// </summary>
    public partial class AddNewIP : Window
    {
        public UILogic UILogic
        {
            get { return mUILogic; }
            set { mUILogic = value; }
        }
        UILogic mUILogic;

        /// <summary>
        /// entry is shown and edited in place by the property grid; the caller reads the
        /// entered values from that same object after the dialog closes.
        /// </summary>
        public AddNewIP(UILogic uiLogic, object entry)
        {
            try
            {
                InitializeComponent();

                rootGrid.Background = SharedConfigInfos.ClientAccessBrush;

                mUILogic = uiLogic;

                pgrNewIP.MainCategory = "Add new IP";

                // Search and remove are hidden, so the grid only offers editing of the single
                // object it is given.
                pgrNewIP.IsSearchVisible = false;
                pgrNewIP.IsRemoveVisible = false;

                pgrNewIP.SelectedObject = entry;
            }
            catch(Exception ex)
            {
                // Constructor failures are wrapped with assembly, class and method (.ctor) and
                // rethrown, so the caller gets an exception instead of a window to show.
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            } 
            
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                
                bool error = false;


                // Setting DialogResult works only on a window opened with ShowDialog. On a window
                // opened with Show it throws InvalidOperationException, which the catch below
                // logs.
                if (error == false)
                {
                    // closes the dialog and tells ShowDialog's caller that the entry was filled in
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show("IP Informations are wrong, please correct it!");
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
