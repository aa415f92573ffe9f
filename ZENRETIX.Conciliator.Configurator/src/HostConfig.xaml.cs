using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Detail panel of a host's appSettings; Apply hands it to UILogic.SaveHostConfig.
    /// </summary>
    public partial class HostConfig : UserControl
    {
        private UILogic mUILogic;
        private TreeViewWithIcons mSelectedItem;
        private bool mInit;
        private PropertiesHolder mPropertiesHolder;

        public TreeViewWithIcons SelectedItem { get { return mSelectedItem; } set { mSelectedItem = value; } }
        public UILogic UILogic { get { return mUILogic; } set { mUILogic = value; } }
        public int ServiceInterval { get; set; }
        public string WCFForwarderBrokerHost { get; set; }
        public bool WCFForwarderBrokerModus { get; set; }
        public Guid HostID { get; set; }
        public string HostPlace { get; set; }
        public int KeepAliveInterval { get; set; }
        public string CertDMZThumb { get; set; }
        public string CertThumb { get; set; }
        public string CertSSLThumb { get; set; }

        public HostConfig(UILogic uiLogic, TreeViewWithIcons selectedItem, int serviceInterval, string wcfForwarderBrokerHost, bool wcfForwarderBrokerModus,
                          Guid hostID, string hostPlace, int keepAliveInterval, string certDMZThumb, string certThumb, string certSSLThumb)
        {
            try
            {
                mInit = true;
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DetailBrush;

                mUILogic = uiLogic;
                mSelectedItem = selectedItem;

                mPropertiesHolder = new PropertiesHolder();
                mPropertiesHolder.ServiceInterval = ServiceInterval = serviceInterval;
                mPropertiesHolder.WCFForwarderBrokerHost = WCFForwarderBrokerHost = wcfForwarderBrokerHost;
                mPropertiesHolder.WCFForwarderBrokerModus = WCFForwarderBrokerModus = wcfForwarderBrokerModus;
                mPropertiesHolder.HostID = HostID = hostID;
                mPropertiesHolder.HostPlace = HostPlace = hostPlace;
                mPropertiesHolder.KeepAliveInterval = KeepAliveInterval = keepAliveInterval;
                mPropertiesHolder.CertDMZThumb = CertDMZThumb = certDMZThumb;
                mPropertiesHolder.CertThumb = CertThumb = certThumb;
                mPropertiesHolder.CertSSLThumb = CertSSLThumb = certSSLThumb;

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
                ServiceInterval = mPropertiesHolder.ServiceInterval;
                WCFForwarderBrokerHost = mPropertiesHolder.WCFForwarderBrokerHost;
                WCFForwarderBrokerModus = mPropertiesHolder.WCFForwarderBrokerModus;
                HostID = mPropertiesHolder.HostID;
                HostPlace = mPropertiesHolder.HostPlace;
                KeepAliveInterval = mPropertiesHolder.KeepAliveInterval;
                CertDMZThumb = mPropertiesHolder.CertDMZThumb;
                CertThumb = mPropertiesHolder.CertThumb;
                CertSSLThumb = mPropertiesHolder.CertSSLThumb;

                UILogic.SaveHostConfig(this, SelectedItem);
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
        /// Object shown in the property grid; setters drop out-of-range or empty values, as in
        /// ClientConfig.
        /// </summary>
        public class PropertiesHolder
        {
            private int mServiceInterval;
            private string mWCFForwarderBrokerHost;
            private string mHostPlace;
            private int mKeepAliveInterval;
            private string mCertDMZThumb;
            private string mCertThumb;
            private string mCertSSLThumb;

            [Description("Service Interval")]
            public int ServiceInterval { get { return mServiceInterval; } set { if (value >= 0 && value <= 60) mServiceInterval = value; } }

            [Description("DMZ Host")]
            public string WCFForwarderBrokerHost { get { return mWCFForwarderBrokerHost; } set { if (value != "") mWCFForwarderBrokerHost = value; } }

            [Description("Broker Modus")]
            public bool WCFForwarderBrokerModus { get; set; }

            [Description("Host ID")]
            public Guid HostID { get; set; }

            [Description("Host Place")]
            public string HostPlace { get { return mHostPlace; } set { if (value != "") mHostPlace = value; } }

            [Description("Check Interval")]
            public int KeepAliveInterval { get { return mKeepAliveInterval; } set { if (value >= 0 && value <= 1800) mKeepAliveInterval = value; } }

            [Description("DMZ Certificate")]
            public string CertDMZThumb { get { return mCertDMZThumb; } set { if (value != "") mCertDMZThumb = value; } }

            [Description("Host Certificate")]
            public string CertThumb { get { return mCertThumb; } set { if (value != "") mCertThumb = value; } }

            [Description("SSL Certificate")]
            public string CertSSLThumb { get { return mCertSSLThumb; } set { if (value != "") mCertSSLThumb = value; } }

            public override string ToString()
            {
                return HostID.ToString();
            }
        }
    }
}
