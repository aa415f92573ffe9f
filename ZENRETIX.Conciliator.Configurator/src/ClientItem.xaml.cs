using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using ZENRETIX.Conciliator.Configurator.PropertyControl;
using System.Text.RegularExpressions;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Interaction logic for ClientItem.xaml
    /// </summary>
    public partial class ClientItem
    {
        #region members
        private TreeViewWithIcons mSelectedItem;
        private UILogic mUILogic;

        private string mDescription;
        private string mSourceIP;
        private int mSourcePort;
        private string mTargetIP;
        private int mTargetPort;
        private bool mTargetSSL;
        private int mSSLSourcePort;
        private Guid mHostID;
        private bool mIsActive;

        bool mInit;

        
        private PropertiesHolder mPropertiesHolder;  
        #endregion members

        #region properties
        public TreeViewWithIcons SelectedItem
        {
            get
            {
                return mSelectedItem;
            }
            set
            {
                mSelectedItem = value;
            }
        }

        public UILogic UILogic
        {
            get
            {
                return mUILogic;
            }
            set
            {
                mUILogic = value;
            }
        }

        public string Description
        {
            get
            {
                return mDescription;
            }
            set
            {
                mDescription = value;
            }
        }

        public string SourceIP
        {
            get
            {
                return mSourceIP;
            }
            set
            {
                mSourceIP = value;
            }
        }

        public int SourcePort
        {
            get
            {
                return mSourcePort;
            }
            set
            {
                mSourcePort = value;
            }
        }

        public string TargetIP
        {
            get
            {
                return mTargetIP;
            }
            set
            {
                mTargetIP = value;
            }
        }

        public int TargetPort
        {
            get
            {
                return mTargetPort;
            }
            set
            {
                mTargetPort = value;
            }
        }

        public bool TargetSSL
        {
            get
            {
                return mTargetSSL;
            }
            set
            {
                mTargetSSL = value;
            }
        }

        public int SSLSourcePort
        {
            get
            {
                return mSSLSourcePort;
            }
            set
            {
                mSSLSourcePort = value;
            }
        }

        public Guid HostID
        {
            get
            {
                return mHostID;
            }
            set
            {
                mHostID = value;
            }
        }

        public bool IsActive
        {
            get
            {
                return mIsActive;
            }
            set
            {
                mIsActive = value;
            }
        }
        #endregion properties

        #region construction
        /// <summary>
        /// Any failure during setup is rethrown wrapped, with the assembly, class and method names
        /// in the message and the original exception kept as the inner exception.
        /// </summary>
        public ClientItem(UILogic uiLogic, TreeViewWithIcons selectedItem, string description, string sourceIP, int sourcePort, string targetIP, int targetPort, bool targetSSL, int sslSourcePort, Guid hostID, bool isActive)
        {
            try
            {
                // mInit stays true until FillFields has finished, so OnInputError stays silent
                // during setup.
                mInit = true;
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DetailBrush;

                mUILogic = uiLogic;
                mSelectedItem = selectedItem;
                mDescription = description;
                mSourceIP = sourceIP;
                mSourcePort = sourcePort;
                mTargetIP = targetIP;
                mTargetPort = targetPort;
                mTargetSSL = targetSSL;
                mSSLSourcePort = sslSourcePort;
                mHostID = hostID;
                mIsActive = isActive;

                FillFields();
                mInit = false;
            }
            catch (Exception ex)
            {
                string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorString, ex);
            }
        }
        #endregion construction

        #region constructionOLD
        public ClientItem(UILogic uiLogic, TreeViewWithIcons selectedItem, string description, string sourceIP, int sourcePort, string targetIP, int targetPort, bool targetSSL, Guid hostID, bool isActive)
        {
            try
            {
                mInit = true;
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DetailBrush;

                mUILogic = uiLogic;
                mSelectedItem = selectedItem;
                mDescription = description;
                mSourceIP = sourceIP;
                mSourcePort = sourcePort;
                mTargetIP = targetIP;
                mTargetPort = targetPort;
                mTargetSSL = targetSSL;
                mHostID = hostID;
                // 0 is outside the holder's accepted port range, so the holder's SSL port stays at
                // its default 0.
                mSSLSourcePort = 0;
                mIsActive = isActive;

                FillFields();
                mInit = false;
            }
            catch (Exception ex)
            {
                string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorString, ex);
            }
        }
        #endregion constructionOLD

        #region control events
        private void FillFields()
        {
            try
            {
                mPropertiesHolder = null;
                if (mTargetSSL)
                {
                    mPropertiesHolder = new PropertiesHolder(this);
                }
                else
                {
                    mPropertiesHolder = new PropertiesHolderNoSSL(this);
                }
                // IsInit stays true while the fields are copied in. Otherwise setting TargetSSL to
                // true on a fresh holder, whose flag starts false, would call ChangeSSL and
                // FillFields again from inside FillFields.
                mPropertiesHolder.IsInit = true;
                mPropertiesHolder.Description = mDescription;
                mPropertiesHolder.SourceIP = mSourceIP;
                // Values the holder setters reject are dropped silently. For example, a port of 0
                // or 65000 leaves the holder at its default 0, and Apply then writes that default
                // back.
                mPropertiesHolder.SourcePort = mSourcePort;
                mPropertiesHolder.TargetIP = mTargetIP;
                mPropertiesHolder.TargetPort = mTargetPort;
                mPropertiesHolder.TargetSSL = mTargetSSL;
                // mPropertiesHolder is typed as PropertiesHolder and the property is not virtual.
                // So this always sets the base SSLSourcePort, even on a PropertiesHolderNoSSL.
                mPropertiesHolder.SSLSourcePort = mSSLSourcePort;
                mPropertiesHolder.HostID = mHostID;
                mPropertiesHolder.IsActive = mIsActive;
                mPropertiesHolder.IsInit = false;

                // Removing before adding keeps exactly one handler when ChangeSSL calls FillFields
                // again. Delegates built from the same target and method compare equal.
                pgrProperties.OnInputError -= new EventHandler<PropertyGrid.InputErrorEventArgs>(OnInputError);
                pgrProperties.OnInputError += new EventHandler<PropertyGrid.InputErrorEventArgs>(OnInputError);
                pgrProperties.ClearProperties();
                pgrProperties.IsRemoveVisible = false;
                pgrProperties.IsSearchVisible = true;
                pgrProperties.SearchContent = false;
                pgrProperties.IsDescriptionName = true;
                pgrProperties.MainCategory = "Configuration"; ;
                pgrProperties.SelectedObject = mPropertiesHolder;
            }
            catch (Exception ex)
            {
                string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorString, ex);
            }
        }

        /// <summary>
        /// The holder's values are copied into this control's fields first, because SaveClientItem
        /// receives this control. Errors are logged and not rethrown, so a failed save leaves the
        /// panel open.
        /// </summary>
        void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool checkError = false;

                if (!checkError)
                {
                    mDescription = mPropertiesHolder.Description;
                    mSourceIP = mPropertiesHolder.SourceIP;
                    mSourcePort = mPropertiesHolder.SourcePort;
                    mTargetIP = mPropertiesHolder.TargetIP;
                    mTargetPort = mPropertiesHolder.TargetPort;
                    mTargetSSL = mPropertiesHolder.TargetSSL;
                    mSSLSourcePort = mPropertiesHolder.SSLSourcePort;
                    mHostID = mPropertiesHolder.HostID;
                    mIsActive = mPropertiesHolder.IsActive;

                    UILogic.SaveClientItem(this, SelectedItem);
                }
                else
                {
                    MessageBox.Show("Please correct wrong target entries!");
                }
            }
            catch (Exception ex)
            {
                string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorString);
            }
        }

        private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
        {
            try
            {
                // Input errors raised while the constructor fills the grid are not shown to the
                // user.
                if (!mInit)
                {
                    MessageBox.Show("Please insert a correct value!");
                }
            }
            catch (Exception ex)
            {
                string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorString);
            }
        }
        #endregion control events

        #region public function

        /// <summary>
        /// The holder's current edits are copied back into the fields before the grid is rebuilt,
        /// so unsaved input survives the SSL switch. Nothing is saved here; only Apply calls
        /// SaveClientItem.
        /// </summary>
        public void ChangeSSL()
        {
            mDescription = mPropertiesHolder.Description;
            mSourceIP = mPropertiesHolder.SourceIP;
            mSourcePort = mPropertiesHolder.SourcePort;
            mTargetIP = mPropertiesHolder.TargetIP;
            mTargetPort = mPropertiesHolder.TargetPort;
            mTargetSSL = mPropertiesHolder.TargetSSL;
            mSSLSourcePort = mPropertiesHolder.SSLSourcePort;
            mHostID = mPropertiesHolder.HostID;
            mIsActive = mPropertiesHolder.IsActive;
            
            FillFields();
        }
        #endregion public function

        /// <summary>
        /// This is the object shown in the property grid. Setters ignore invalid input instead of
        /// throwing, so a rejected entry keeps the previous value.
        /// </summary>
        public class PropertiesHolder
        {
            #region members
            private string mDescription ;
            private string mSourceIP ;
            private int mSourcePort ;
            private string mTargetIP ;
            private int mTargetPort ;
            private bool mTargetSSL ;
            private int mSSLSourcePort;
            private Guid mHostID ;
            private bool mIsActive ;
            private ClientItem mClientItem;

            private bool mInit;
            #endregion members

            [Description("Description")]
            public string Description
            {
                get
                {
                    return mDescription;
                }
                set
                {
                    // An empty string is ignored, so the description cannot be cleared through the
                    // grid. Null is not rejected.
                    if (value != "")
                    {
                        mDescription = value;
                    }
                }
            }

            [Description("Source IP")]
            public string SourceIP
            {
                get
                {
                    return mSourceIP;
                }
                set
                {
                    if (value != "" && IsValidIP(value))
                    {
                        mSourceIP = value;
                    }
                }
            }

            [Description("Source Port")]
            public int SourcePort
            {
                get
                {
                    return mSourcePort;
                }
                set
                {
                    // The accepted range is 2 to 64999: for example, 1 and 65000 are both dropped.
                    if (value > 1 && value < 65000)
                    {
                        mSourcePort = value;
                    }
                }
            }

            [Description("Target IP")]
            public string TargetIP
            {
                get
                {
                    return mTargetIP;
                }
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
                get
                {
                    return mTargetPort;
                }
                set
                {
                    if (value > 1 && value < 65000)
                    {
                        mTargetPort = value;
                    }
                }
            }

            [Description("Is SSL")]
            public bool TargetSSL
            {
                get
                {
                    return mTargetSSL;
                }
                set
                {
                    // Only a real change of the flag outside initialisation rebuilds the grid.
                    // FillFields assigns TargetSSL while IsInit is true, so that assignment cannot
                    // call back into ChangeSSL and recurse.
                    if(mTargetSSL != value)
                    {
                        if (!mInit)// init nicht beim Init aufrufen
                        {
                            // The flag is stored before ChangeSSL runs, because ChangeSSL copies
                            // TargetSSL back from this holder and FillFields uses it to pick the
                            // holder type. ChangeSSL then replaces this holder with a new one.
                            mTargetSSL = value;
                            mClientItem.ChangeSSL();
                        }
                    }
                    // By this point this instance may already have been replaced in the grid. The
                    // assignment only keeps its own field in step.
                    mTargetSSL = value;
                }
            }

            [Description("SSL Port")]
            public int SSLSourcePort
            {
                get
                {
                    return mSSLSourcePort;
                }
                set
                {
                    if (value > 1 && value < 65000)
                    {
                        mSSLSourcePort = value;
                    }
                }
            }

            [Description("Host ID")]
            public Guid HostID
            {
                get
                {
                    return mHostID;
                }
                set
                {
                    mHostID = value;
                }
            }

            [Description("Is Active")]
            public bool IsActive
            {
                get
                {
                    return mIsActive;
                }
                set
                {
                    mIsActive = value;
                }
            }

            [Browsable(false)]
            public bool IsInit
            {
                get
                {
                    return mInit;
                }
                set
                {
                    mInit = value;
                }
            }


            #region construction
            public PropertiesHolder(ClientItem clientItem)
            {
                mClientItem = clientItem;
            }
            #endregion construction

            #region functions
            public override string ToString()
            {
                return string.Format( SourceIP.ToString() + ":" + SourcePort.ToString());
            }
            #endregion functions

            #region internal function

            private bool IsValidIP(string addr)
            {
                string pattern;
                bool result = false;
                try
                {
                    pattern = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
                    Regex reg = new Regex(pattern);
                    result = false;
                    // An empty string returns false without running the regex. A null address is
                    // passed on to IsMatch, which throws, and the exception is wrapped and
                    // rethrown below.
                    if (addr == "")
                    {
                        result = false; ;
                    }
                    else
                    {
                        result = reg.IsMatch(addr);
                    }
                }
                catch (Exception ex)
                {
                    string errorString = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                    throw new Exception(errorString, ex);
                }
                return result;
            }
            #endregion internal function
        }

        /// <summary>
        /// This is used when TargetSSL is off. The SSL port is hidden from the grid by the
        /// non-browsable property declared here.
        /// </summary>
        public class PropertiesHolderNoSSL : PropertiesHolder
        {
            #region members
            private int mSSLSourcePort;
            #endregion members

            #region properties
            /// <summary>
            /// This hides the base property by name. Code that holds the object as a
            /// PropertiesHolder still reads and writes the base value.
            /// </summary>
            [Browsable(false)]
            public int SSLSourcePort
            {
                get
                {
                    return mSSLSourcePort;
                }
                set
                {
                    if (value > 1 && value < 65000)
                    {
                        mSSLSourcePort = value;
                    }
                }
            }
            #endregion properties

            #region construction
            public PropertiesHolderNoSSL(ClientItem clientItem) : base(clientItem)
            {

            }
            #endregion construction
        }
    }

    
}
