/*
 * Shows a client's connection settings in a property grid and saves the edited values through
 * UILogic. The constructor stores its arguments in the control's fields. FillFields then copies
 * them into a PropertiesHolder and makes it the grid's SelectedObject, so the grid edits the
 * holder and not the fields. On Apply, btnApply_Click copies the holder's values back into the
 * fields and passes the whole control to SaveConfiguratorConfig. Setup errors are wrapped and
 * rethrown, while errors in event handlers are logged and swallowed.
 */
using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.UtilityLayer;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Interaction logic for ConfiguratorConfig.xaml
    /// </summary>
    public partial class ConfiguratorConfig : UserControl
    {
        /// <summary>
        /// The copy of the settings bound to the grid; its values reach the fields below only when
        /// Apply is clicked.
        /// </summary>
        private PropertiesHolder mPropertiesHolder;
        private UILogic mUILogic;
        private string mWCFForwarderBrokerHost;
        private bool mWCFForwarderBrokerModus;
        private string mClientPlace;
        private int mKeepAliveInterval;
        private Guid mClientID;
        private string mCertDMZThumb;
        private string mCertThumb;
        /// <summary>
        /// True only while the constructor runs, so OnInputError shows nothing for errors raised
        /// while the grid is filled.
        /// </summary>
        private bool mInit;

        public UILogic UILogic
        {
            get
            {
                return this.mUILogic;
            }
            set
            {
                this.mUILogic = value;
            }
        }

        /// <summary>
        /// These properties return the constructor's values until btnApply_Click overwrites the
        /// fields with the grid's edits; the control carries them when it is passed to
        /// SaveConfiguratorConfig.
        /// </summary>
        public string WCFForwarderBrokerHost
        {
            get
            {
                return this.mWCFForwarderBrokerHost;
            }
            set
            {
                this.mWCFForwarderBrokerHost = value;
            }
        }

        public bool WCFForwarderBrokerModus
        {
            get
            {
                return this.mWCFForwarderBrokerModus;
            }
            set
            {
                this.mWCFForwarderBrokerModus = value;
            }
        }

        public string ClientPlace
        {
            get
            {
                return this.mClientPlace;
            }
            set
            {
                this.mClientPlace = value;
            }
        }

        public int KeepAliveInterval
        {
            get
            {
                return this.mKeepAliveInterval;
            }
            set
            {
                this.mKeepAliveInterval = value;
            }
        }

        public Guid ClientID
        {
            get
            {
                return this.mClientID;
            }
            set
            {
                this.mClientID = value;
            }
        }

        public string CertDMZThumb
        {
            get
            {
                return this.mCertDMZThumb;
            }
            set
            {
                this.mCertDMZThumb = value;
            }
        }

        public string CertThumb
        {
            get
            {
                return this.mCertThumb;
            }
            set
            {
                this.mCertThumb = value;
            }
        }

        public ConfiguratorConfig(UILogic uiLogic, string wcfForwarderBrokerHost, bool wcfForwarderBrokerModus, string clientPlace, Guid clientID, int keepAliveInterval, string certDMZThumb, string certThumb)
        {
            try
            {
                // Set before InitializeComponent and cleared only after FillFields, so every step
                // that binds the grid runs with input-error messages suppressed; if a step throws,
                // no control is returned at all.
                this.mInit = true;

                this.InitializeComponent();
                this.rootGrid.Background = SharedConfigInfos.DetailBrush;
                this.mUILogic = uiLogic;
                this.mWCFForwarderBrokerHost = wcfForwarderBrokerHost;
                this.mWCFForwarderBrokerModus = wcfForwarderBrokerModus;
                this.mClientPlace = clientPlace;
                this.mKeepAliveInterval = keepAliveInterval;
                this.mClientID = clientID;
                this.mCertDMZThumb = certDMZThumb;
                this.mCertThumb = certThumb;

                // The fields must be assigned before this call, because FillFields copies them
                // into the holder.
                this.FillFields();

                this.mInit = false;
            }
            catch (Exception ex)
            {
                // Produces "Error in Assembly: <module> --> Class: ConfiguratorConfig --> Method:
                // .ctor: <message>", since GetCurrentMethod inside a constructor returns the
                // constructor, named ".ctor"; the original exception is kept as the inner
                // exception.
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        private void FillFields()
        {
            try
            {
                // A new holder is created on each call. Values pass through its setters, so an
                // empty string or a KeepAliveInterval outside 0 to 1800 is dropped and the holder
                // keeps its default (null or 0). Example: a keepAliveInterval of 3600 leaves the
                // holder at 0, and Apply then writes 0 back.
                this.mPropertiesHolder = new PropertiesHolder();
                this.mPropertiesHolder.WCFForwarderBrokerHost = this.mWCFForwarderBrokerHost;
                this.mPropertiesHolder.WCFForwarderBrokerModus = this.mWCFForwarderBrokerModus;
                this.mPropertiesHolder.ClientID = this.mClientID;
                this.mPropertiesHolder.ClientPlace = this.mClientPlace;
                this.mPropertiesHolder.KeepAliveInterval = this.mKeepAliveInterval;
                this.mPropertiesHolder.CertDMZThumb = this.mCertDMZThumb;
                this.mPropertiesHolder.CertThumb = this.mCertThumb;

                // FillFields is called only from the constructor, so the handler is attached once.
                this.pgrProperties.OnInputError += new EventHandler<PropertyGrid.InputErrorEventArgs>(OnInputError);
                this.pgrProperties.IsRemoveVisible = false;
                this.pgrProperties.IsSearchVisible = true;
                this.pgrProperties.SearchContent = false;
                this.pgrProperties.IsDescriptionName = true;
                this.pgrProperties.MainCategory = "Configuration";
                // Assigned last, after all grid options are set.
                this.pgrProperties.SelectedObject = this.mPropertiesHolder;
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool inputError = false;

                if (!inputError)
                {
                    // Every value is copied back before SaveConfiguratorConfig, because that
                    // method receives this control rather than the values.
                    this.mWCFForwarderBrokerHost = this.mPropertiesHolder.WCFForwarderBrokerHost;
                    this.mWCFForwarderBrokerModus = this.mPropertiesHolder.WCFForwarderBrokerModus;
                    this.mClientID = this.mPropertiesHolder.ClientID;
                    this.mClientPlace = this.mPropertiesHolder.ClientPlace;
                    this.mKeepAliveInterval = this.mPropertiesHolder.KeepAliveInterval;
                    this.mCertDMZThumb = this.mPropertiesHolder.CertDMZThumb;
                    this.mCertThumb = this.mPropertiesHolder.CertThumb;
                    this.UILogic.SaveConfiguratorConfig(this);

                    MessageBox.Show("Changes are applied to configuration.\nNew configuration will not take effect until application will be restarted!");
                }
                else
                {
                    MessageBox.Show("Please correct wrong target entries!");
                }
            }
            catch (Exception ex)
            {
                // Unlike in the constructor, click errors are logged and not rethrown. If the save
                // throws, no confirmation is shown and the fields keep the values already copied.
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
        {
            try
            {
                // Example: an input error raised during FillFields finds mInit true and shows
                // nothing; the same error after construction shows the message box.
                if (!this.mInit)
                {
                    MessageBox.Show("Please insert a correct value!");
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// The object edited in the grid. The setters are its only checks, and they drop a rejected
        /// value silently without raising an input error.
        /// </summary>
        public class PropertiesHolder
        {
            private string mWCFForwarderBrokerHost;
            private bool mWCFForwarderBrokerModus;
            private Guid mClientID;
            private string mClientPlace;
            private int mKeepAliveInterval;
            private string mCertDMZThumb;
            private string mCertThumb;

            [Description("DMZ Host")]
            public string WCFForwarderBrokerHost
            {
                get { return this.mWCFForwarderBrokerHost; }
                set
                {
                    // An empty string keeps the previous value; null is not equal to "" and is
                    // stored. The same rule applies to ClientPlace, CertDMZThumb and CertThumb.
                    if (value != "")
                    { this.mWCFForwarderBrokerHost = value; }

                }
            }

            [Description("Broker Modus")]
            public bool WCFForwarderBrokerModus
            {
                get { return this.mWCFForwarderBrokerModus; }
                set
                {
                    this.mWCFForwarderBrokerModus = value;
                }
            }

            [Description("Client ID")]
            public Guid ClientID
            {
                get     {  return this.mClientID;   }
                set     {   this.mClientID = value; }
            }

            [Description("Client Place")]
            public string ClientPlace
            {
                get { return this.mClientPlace; }
                set 
                {
                    if (value != "")
                    { this.mClientPlace = value; }
                }
            }

            [Description("Check Interval")]
            public int KeepAliveInterval
            {
                get { return this.mKeepAliveInterval; }
                set
                {
                    // The range is inclusive: 0 and 1800 are stored, while -1 or 1801 leave the
                    // previous value in place.
                    if (value >= 0 && value <= 1800)
                    { this.mKeepAliveInterval = value; }
                }
            }

            [Description("DMZ Certificate")]
            public string CertDMZThumb
            {
                get { return this.mCertDMZThumb; }
                set
                {
                    if (value != "")
                    { this.mCertDMZThumb = value; }
                }
            }

            [Description("Host Certificate")]
            public string CertThumb
            {
                get { return this.mCertThumb; }
                set
                {
                    if (value != "")
                    { this.mCertThumb = value; }
                }
            }

            public PropertiesHolder()
            {
            
            }

            public override string ToString()
            {
                // ClientID.ToString() gives the hyphenated 32-digit form with no braces, so
                // formatting it with no arguments returns it unchanged.
                return string.Format(this.ClientID.ToString(), new object[0]);
            }
        }
    }
}
