/*
 * Shows and edits one DMZ authentication target (IP, port, active flag) in a user control backed
 * by a PropertyGrid. The constructor stores the incoming values, then FillFields copies them into
 * a PropertiesHolder and binds it to the grid, which edits that holder rather than this control's
 * fields. Apply copies the holder's values back into this control and passes the control and the
 * selected tree item to UIDMZLogic.SaveAuthTargetItem. The mInit flag is true only while the
 * constructor runs, which keeps input-error message boxes from appearing during setup.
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
using ZENRETIX.Conciliator.Configurator;
using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    ///
    /// <summary xml:space="preserve">DMZAuthTargetItem</summary>
    ///
    public partial class DMZAuthTargetItem : UserControl
    {
        private UIDMZLogic mUIDMZLogic;
        private TreeViewWithIcons mSelectedItem = null;

        private string mTargetIP;
        private int mTargetPort;
        private bool mIsActive;

        private bool mInit;

        private PropertiesHolder mPropertiesHolder;


        public TreeViewWithIcons SelectedItem
        {
            get { return mSelectedItem; }
            set { mSelectedItem = value; }
        }

        public UIDMZLogic UIDMZLogic
        {
            get { return mUIDMZLogic; }
            set { mUIDMZLogic = value; }
        }

        public string TargetIP
        {
            get { return mTargetIP; }
            set { mTargetIP = value; }
        }
        public int TargetPort
        {
            get { return mTargetPort; }
            set { mTargetPort = value; }
        }
        public bool IsActive
        {
            get { return mIsActive; }
            set { mIsActive = value; }
        }

        public DMZAuthTargetItem(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, string targetIP, int targetPort, bool isActive)
        {
            try
            {
                mInit = true;
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DMZDetailBrush;

                mUIDMZLogic = uiDMZLogic;
                mSelectedItem = selectedItem;
                mTargetIP = targetIP;
                mTargetPort = targetPort;
                mIsActive = isActive;
                // FillFields reads these fields, so they must be assigned first.
                FillFields();

                mInit = false;
            }
            catch (Exception err)
            {
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                throw new Exception(errortext, err);
            }
        }

        private void FillFields()
        {
            try
            {
                // A fresh holder is created on each call, and its setters validate, so an invalid
                // incoming IP or port leaves the holder's field at null or 0.
                mPropertiesHolder = new PropertiesHolder();
                mPropertiesHolder.TargetIP = mTargetIP;
                mPropertiesHolder.TargetPort = mTargetPort;
                mPropertiesHolder.IsActive = mIsActive;

                // Subscribed before SelectedObject is set, so any error raised while the grid
                // builds its rows already reaches OnInputError.
                pgrProperties.OnInputError += OnInputError;
                // The grid reads IsRemoveVisible and IsDescriptionName only when it creates its
                // categories, so they must be set before SelectedObject.
                pgrProperties.IsRemoveVisible = false;
                pgrProperties.IsSearchVisible = true;
                pgrProperties.SearchContent = false;
                pgrProperties.IsDescriptionName = true;
                // PropertiesHolder has no Category attributes, so all three properties land in one
                // category with this name.
                pgrProperties.MainCategory = "Configuration";
                pgrProperties.SelectedObject = mPropertiesHolder;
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
                if (!error)
                {
                    // The copy-back comes before SaveAuthTargetItem because the control itself,
                    // carrying TargetIP, TargetPort and IsActive, is what gets passed on.
                    mTargetIP = mPropertiesHolder.TargetIP;
                    mTargetPort = mPropertiesHolder.TargetPort;
                    mIsActive = mPropertiesHolder.IsActive;
                    UIDMZLogic.SaveAuthTargetItem(this, SelectedItem);

                    MessageBox.Show("Changes are applied to DMZ!");
                }
                else
                    MessageBox.Show("Please correct wrong target entries!");
            }
            catch (Exception err)
            {
                // Failures, including those from SaveAuthTargetItem, are logged rather than
                // rethrown, so the confirmation box is skipped and the control stays usable.
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errortext);
            }
        }

        /// <summary>
        /// Runs through the grid's OnInputError, which forwards PropertyCategory errors. The field
        /// name and value in args are not shown; the user only sees a generic prompt.
        /// </summary>
        private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
        {
            try
            {
                if (!mInit)
                    MessageBox.Show("Please insert a correct value!");
            }
            catch (Exception err)
            {
                string errortext = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, err.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errortext);
            }
        }

        /// <summary>
        /// The object the property grid edits. Its setters silently ignore values that fail
        /// validation and keep the previous one, so the holder never stores an out-of-range port or
        /// an IP the pattern rejects.
        /// </summary>
        public class PropertiesHolder
        {
            private string mTargetIP;
            private int mTargetPort;
            private bool mIsActive;

            [Description("Target IP")]
            public string TargetIP
            {
                get { return mTargetIP; }
                set
                {
                    if (value != "" && IsValidIP(value))
                    {
                        mTargetIP = value;
                    }
                }
            }

            [Description("Target Port")]
            public int TargetPort
            {
                get { return mTargetPort; }
                set
                {
                    // Accepts 2 through 64999 only: 443 is stored, while 1 or 65000 leaves the old
                    // value in place.
                    if (value > 1 && value < 65000)
                    {
                        mTargetPort = value;
                    }
                }
            }

            [Description("Is Active")]
            public bool IsActive
            {
                get { return mIsActive; }
                set { mIsActive = value; }
            }

            public PropertiesHolder()
            { }
            public override string ToString()
            {
                return string.Format(TargetIP + ":" + TargetPort);
            }

            private bool IsValidIP(string addr)
            {
                string pattern;
                var result = false;
                try
                {
                    pattern = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
                    var rgx = new System.Text.RegularExpressions.Regex(pattern);
                    result = false;
                    if (addr == "")
                    {
                        result = false;
                    }
                    else
                    {
                        // A null address passes the empty-string test and reaches IsMatch, which
                        // throws ArgumentNullException; the catch rewraps it, so setting TargetIP
                        // to null raises an exception.
                        result = rgx.IsMatch(addr);
                    }
                }
                catch (Exception err)
                {
                    var errortext =
                        string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                      MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                      MethodInfo.GetCurrentMethod().Name, err.Message);
                    throw new Exception(errortext, err);
                }
                return result;
            }
        }
    }
}
