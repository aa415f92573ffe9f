using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Detail panel of one host target entry; Apply hands it to UILogic.SaveHostItem.
    /// </summary>
    public partial class HostItem : UserControl
    {
        private UILogic mUILogic;
        private TreeViewWithIcons mSelectedItem;
        private bool mInit;
        private PropertiesHolder mPropertiesHolder;

        public TreeViewWithIcons SelectedItem { get { return mSelectedItem; } set { mSelectedItem = value; } }
        public UILogic UILogic { get { return mUILogic; } set { mUILogic = value; } }
        public string Description { get; set; }
        public string TargetIP { get; set; }
        public int TargetPort { get; set; }
        public bool TargetSSL { get; set; }
        public int SSLTargetPort { get; set; }
        public bool IsActive { get; set; }

        public HostItem(UILogic uiLogic, TreeViewWithIcons selectedItem, string description, string targetIP, int targetPort, bool targetSSL, bool isActive)
            : this(uiLogic, selectedItem, description, targetIP, targetPort, 0, targetSSL, isActive)
        {
        }

        public HostItem(UILogic uiLogic, TreeViewWithIcons selectedItem, string description, string targetIP, int targetPort, int sslTargetPort, bool targetSSL, bool isActive)
        {
            try
            {
                mInit = true;
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DetailBrush;

                mUILogic = uiLogic;
                mSelectedItem = selectedItem;
                Description = description;
                TargetIP = targetIP;
                TargetPort = targetPort;
                SSLTargetPort = sslTargetPort;
                TargetSSL = targetSSL;
                IsActive = isActive;

                mPropertiesHolder = new PropertiesHolder();
                mPropertiesHolder.Description = description;
                mPropertiesHolder.TargetIP = targetIP;
                mPropertiesHolder.TargetPort = targetPort;
                mPropertiesHolder.TargetSSL = targetSSL;
                mPropertiesHolder.SSLTargetPort = sslTargetPort;
                mPropertiesHolder.IsActive = isActive;

                pgrProperties.OnInputError += OnInputError;
                pgrProperties.IsRemoveVisible = false;
                pgrProperties.IsSearchVisible = true;
                pgrProperties.SearchContent = false;
                pgrProperties.IsDescriptionName = true;
                pgrProperties.MainCategory = "Configuration";
                pgrProperties.SelectedObject = mPropertiesHolder;
                mInit = false;
            }
            catch (Exception ex)
            {
                string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(error, ex);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Description = mPropertiesHolder.Description;
                TargetIP = mPropertiesHolder.TargetIP;
                TargetPort = mPropertiesHolder.TargetPort;
                TargetSSL = mPropertiesHolder.TargetSSL;
                SSLTargetPort = mPropertiesHolder.SSLTargetPort;
                IsActive = mPropertiesHolder.IsActive;

                UILogic.SaveHostItem(this, SelectedItem);
            }
            catch (Exception ex)
            {
                string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, error);
            }
        }

        private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
        {
            if (!mInit)
                MessageBox.Show("Please insert a correct value!");
        }

        /// <summary>
        /// Object shown in the property grid; setters drop invalid values, as in ClientItem.
        /// </summary>
        public class PropertiesHolder
        {
            private string mDescription;
            private string mTargetIP;
            private int mTargetPort;
            private int mSSLTargetPort;

            [Description("Description")]
            public string Description
            {
                get { return mDescription; }
                set { if (value != "") mDescription = value; }
            }

            [Description("Target IP")]
            public string TargetIP
            {
                get { return mTargetIP; }
                set { if (value != "" && Regex.IsMatch(value, @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$")) mTargetIP = value; }
            }

            [Description("Target Port")]
            public int TargetPort
            {
                get { return mTargetPort; }
                set { if (value > 1 && value < 65000) mTargetPort = value; }
            }

            [Description("Is SSL")]
            public bool TargetSSL { get; set; }

            [Description("SSL Port")]
            public int SSLTargetPort
            {
                get { return mSSLTargetPort; }
                set { if (value > 1 && value < 65000) mSSLTargetPort = value; }
            }

            [Description("Is Active")]
            public bool IsActive { get; set; }

            public override string ToString()
            {
                return TargetIP + ":" + TargetPort;
            }
        }
    }
}
