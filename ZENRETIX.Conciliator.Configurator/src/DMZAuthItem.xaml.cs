/*
 * Shows one DMZ authorization entry from a tree view in a property grid and saves edits through
 * UIDMZLogic. Each of the four constructors stores its arguments and sets two flags that record
 * whether it received a licence and an allow-all-targets value. FillFields uses these flags to
 * pick a PropertiesHolder subclass whose re-declared properties are marked non-browsable. When the
 * current client item's tooltip equals the ClientID app setting, entries under the second
 * top-level tree node or the DMZ auth root get a holder that also hides IsActive. On Apply, the
 * holder's values are copied back into the fields, and the control is passed with its tree node to
 * SaveAuthItem.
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
    /// Interaction logic for DMZAuthItem.xaml
    /// </summary>
    public partial class DMZAuthItem : UserControl
    {
        /// <summary>
        /// Declared as the base type, so every read and write in this class goes to the base
        /// properties, even when the object is a subclass that hides them with new.
        /// </summary>
        private PropertiesHolder mPropertiesHolder;
        private UIDMZLogic mUIDMZLogic;
        private string mName;
        private string mCertificate;
        private Guid mLicence;
        private bool mIsActive;
        private bool mIsAlowTargets;
        /// <summary>
        /// True only while a constructor runs, so OnInputError shows nothing while the grid is
        /// being bound.
        /// </summary>
        private bool mInit;
        /// <summary>
        /// Each constructor sets this flag and mIsAllowVisible according to whether it received a
        /// licence and allowAllTargets; FillFields reads both to choose the holder type.
        /// </summary>
        private bool mIsLicvisible;
        private bool mIsAllowVisible;
        /// <summary>
        /// The tree node of this entry; FillFields checks its parent, and SaveAuthItem receives it.
        /// </summary>
        private TreeViewWithIcons mSelectedItem;

        public TreeViewWithIcons SelectedItem
        {
            get
            {
                return this.mSelectedItem;
            }
            set
            {
                this.mSelectedItem = value;
            }
        }

        public UIDMZLogic UIDMZLogic
        {
            get
            {
                return this.mUIDMZLogic;
            }
            set
            {
                this.mUIDMZLogic = value;
            }
        }

        public string ItemName
        {
            get
            {
                return this.mName;
            }
            set
            {
                this.mName = value;
            }
        }

        public string Certificate
        {
            get
            {
                return this.mCertificate;
            }
            set
            {
                this.mCertificate = value;
            }
        }

        public Guid Licence
        {
            get
            {
                return this.mLicence;
            }
            set
            {
                this.mLicence = value;
            }
        }

        public bool IsActive
        {
            get
            {
                return this.mIsActive;
            }
            set
            {
                this.mIsActive = value;
            }
        }

        public bool IsAlowTargets
        {
            get
            {
                return this.mIsAlowTargets;
            }
            set
            {
                this.mIsAlowTargets = value;
            }
        }
        
        /// <summary>
        /// Full constructor: both flags are true, so FillFields starts from the base
        /// PropertiesHolder with every property browsable.
        /// </summary>
        public DMZAuthItem(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, string name, string certificate, Guid licence, bool isActive, bool allowAllTargets)
        {
            try
            {
                // Covers InitializeComponent and FillFields, so input errors raised while the grid
                // is bound show no message box.
                this.mInit = true;

                this.InitializeComponent();
                this.rootGrid.Background = SharedConfigInfos.DMZDetailBrush;
                this.mUIDMZLogic = uiDMZLogic;
                this.mSelectedItem = selectedItem;
                this.mName = name;
                this.mCertificate = certificate;
                this.mLicence = licence;
                this.mIsActive = isActive;
                this.mIsAlowTargets = allowAllTargets;
                this.mIsLicvisible = true;
                this.mIsAllowVisible = true;

                // The fields and both flags must be set before this call, because FillFields reads
                // all of them.
                this.FillFields();

                this.mInit = false;
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Without allowAllTargets, mIsAlowTargets keeps its default false, and the holder still
        /// receives that false.
        /// </summary>
        public DMZAuthItem(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, string name, string certificate, Guid licence, bool isActive)
        {
            try
            {
                this.mInit = true;

                this.InitializeComponent();
                this.rootGrid.Background = SharedConfigInfos.DMZDetailBrush;
                this.mUIDMZLogic = uiDMZLogic;
                this.mSelectedItem = selectedItem;
                this.mName = name;
                this.mCertificate = certificate;
                this.mLicence = licence;
                this.mIsActive = isActive;
                this.mIsLicvisible = true;
                this.mIsAllowVisible = false;

                this.FillFields();

                this.mInit = false;
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Without a licence, mLicence keeps Guid.Empty, and FillFields picks
        /// PropertiesHolderNoLic.
        /// </summary>
        public DMZAuthItem(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, string name, string certificate, bool isActive, bool allowAllTargets)
        {
            try
            {
                this.mInit = true;

                this.InitializeComponent();
                this.rootGrid.Background = SharedConfigInfos.DMZDetailBrush;
                this.mUIDMZLogic = uiDMZLogic;
                this.mSelectedItem = selectedItem;
                this.mName = name;
                this.mCertificate = certificate;
                this.mIsActive = isActive;
                this.mIsAlowTargets = allowAllTargets;
                this.mIsLicvisible = false;
                this.mIsAllowVisible = true;

                this.FillFields();

                this.mInit = false;
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Neither value is given, so mLicence stays Guid.Empty, mIsAlowTargets stays false, and
        /// FillFields picks PropertiesHolderNoLicNoAllowTargets.
        /// </summary>
        public DMZAuthItem(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, string name, string certificate, bool isActive)
        {
            try
            {
                this.mInit = true;

                this.InitializeComponent();
                this.rootGrid.Background = SharedConfigInfos.DMZDetailBrush;
                this.mUIDMZLogic = uiDMZLogic;
                this.mSelectedItem = selectedItem;
                this.mName = name;
                this.mCertificate = certificate;
                this.mIsActive = isActive;
                this.mIsLicvisible = false;
                this.mIsAllowVisible = false;

                this.FillFields();

                this.mInit = false;
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(message, ex);
            }
        }

        private void FillFields()
        {
            try
            {
                // Nulled first. The four branches cover every combination of the two flags, so one
                // of them always assigns a holder. Example: mIsAllowVisible true and mIsLicvisible
                // false select PropertiesHolderNoLic.
                this.mPropertiesHolder = null;

                if(mIsAllowVisible && mIsLicvisible)
                    { this.mPropertiesHolder = new PropertiesHolder(); }
                else if (mIsAllowVisible == true && mIsLicvisible == false)
                    { this.mPropertiesHolder = new PropertiesHolderNoLic(); }
                else if (mIsAllowVisible == false && mIsLicvisible == true)
                    { this.mPropertiesHolder = new PropertiesHolderNoAllowTargets(); }
                else if (mIsAllowVisible == false && mIsLicvisible == false)
                    { this.mPropertiesHolder = new PropertiesHolderNoLicNoAllowTargets(); }

                // Lowercased, so only a tooltip in lower case can match. If the key is missing,
                // AppSettings returns null and ToString throws; the catch below then wraps and
                // rethrows the exception.
                String id = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString().ToLower();

                if (this.mUIDMZLogic.ClientCurrentItem.ToolTip.ToString() == id)
                {
                    // Both object casts make this a reference comparison, so the parent must be
                    // the very item at index 1 of ClientMainTreeView. The cast throws if the
                    // parent is not a TreeViewWithIcons, and Items[1] throws if the tree has fewer
                    // than two items.
                    if ((object)(TreeViewWithIcons)this.mSelectedItem.Parent == this.mUIDMZLogic.ClientMainTreeView.Items[1])
                    { this.mPropertiesHolder = new PropertiesHolderNoLicNoAllowTargetsNoActive(); }
                    // Either match replaces the holder chosen above with the one that also hides
                    // IsActive. The two checks are independent, and a match on both gives the same
                    // result.
                    if ((object)(TreeViewWithIcons)this.mSelectedItem.Parent == (object)this.mUIDMZLogic.GetDMZAuthRoot())
                    { this.mPropertiesHolder = new PropertiesHolderNoLicNoAllowTargetsNoActive(); }
                }
                    // These assignments go through the base-typed reference, so they land in the
                    // base fields; a subclass's re-declared properties keep their own defaults.
                    // Example: in PropertiesHolderNoLic, the licence is stored in the base field,
                    // while the subclass's own Licence stays Guid.Empty.
                    this.mPropertiesHolder.Name = this.mName;
                    this.mPropertiesHolder.Certificate = this.mCertificate;
                    this.mPropertiesHolder.Licence = this.mLicence;
                    this.mPropertiesHolder.IsActive = this.mIsActive;
                    this.mPropertiesHolder.IsAlowTargets = this.mIsAlowTargets;

                    // Attached once, because FillFields is called only from the constructors.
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
                    // Read through the same base-typed reference that FillFields wrote through, so
                    // these are the base properties whatever the holder's subclass.
                    this.mName = this.mPropertiesHolder.Name;
                    this.mCertificate = this.mPropertiesHolder.Certificate;
                    this.mLicence = this.mPropertiesHolder.Licence;
                    this.mIsActive = this.mPropertiesHolder.IsActive;
                    this.mIsAlowTargets = this.mPropertiesHolder.IsAlowTargets;
                    // SaveAuthItem gets this control and the tree node. The fields must be copied
                    // back before the call, because the control carries the values.
                    this.UIDMZLogic.SaveAuthItem(this, this.SelectedItem);

                    MessageBox.Show("Changes are applied to DMZ!");
                }
                else
                {
                    MessageBox.Show("Please correct wrong target entries!");
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown. If SaveAuthItem throws, the fields keep the values
                // copied above and no confirmation appears.
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
        {
            try
            {
                // Example: an input error raised inside a constructor finds mInit true and shows
                // nothing; after construction the message box appears.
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
        /// The base holder. Name and Certificate ignore an empty string but accept null, while
        /// Licence, IsActive and IsAlowTargets accept any value.
        /// </summary>
        public class PropertiesHolder
        {
            private string mName;
            private string mCertificate;
            private Guid mLicence;
            private bool mIsActive;
            private bool mIsAlowTargets;

            [Description("Name")]
            public string Name
            {
                get { return this.mName; }
                set
                {
                    // An empty string keeps the previous value. Because mName starts as "", the
                    // setter can never change a name back to empty.
                    if (value != "")
                    { this.mName = value; }
                }

            }

            [Description("Certificate")]
            public string Certificate
            {
                get { return this.mCertificate; }
                set
                {
                    if (value != "")
                    { this.mCertificate = value; }
                }
            }

            [Description("Licence")]
            public Guid Licence
            {
                get { return this.mLicence; }
                set
                {
                    this.mLicence = value;
                }
            }

            [Description("Is Active")]
            public bool IsActive
            {
                get { return this.mIsActive; }
                set
                {
                    this.mIsActive = value;
                }
            }

            [Description("Is Alow Targets")]
            public bool IsAlowTargets
            {
                get { return this.mIsAlowTargets; }
                set
                {
                    this.mIsAlowTargets = value;
                }
            }

            public PropertiesHolder()
            {
                // Starts as "" rather than null, so ToString shows an empty name before a name
                // is assigned.
                this.mName = "";
            }

            public override string ToString()
            {
                // The name is the argument, not the format, so braces in a name are shown.
                return string.Format("{0}", this.Name);
            }
        }

        /// <summary>
        /// Re-declares IsAlowTargets with its own field and marks it non-browsable. The base
        /// property and its field still exist, and DMZAuthItem still uses them through its
        /// base-typed reference.
        /// </summary>
        public class PropertiesHolderNoAllowTargets : PropertiesHolder
        {
            private bool mIsAlowTargets;

            [System.ComponentModel.Browsable(false)]
            public new bool IsAlowTargets
            {
                get
                {
                    return this.mIsAlowTargets;
                }
                set
                {
                    this.mIsAlowTargets = value;
                }
            }
        }

        /// <summary>
        /// Re-declares Licence with its own field and marks it non-browsable; the base Licence
        /// still holds the value that FillFields sets and Apply reads.
        /// </summary>
        public class PropertiesHolderNoLic : PropertiesHolder
        {
            private Guid mLicence;

            [System.ComponentModel.Browsable(false)]
            public new Guid Licence
            {
                get
                {
                    return this.mLicence;
                }
                set
                {
                    this.mLicence = value;
                }
            }
        }

        /// <summary>
        /// Re-declares both Licence and IsAlowTargets as non-browsable, each with its own field,
        /// and leaves the base properties in use by DMZAuthItem.
        /// </summary>
        public class PropertiesHolderNoLicNoAllowTargets : PropertiesHolder
        {
            private Guid mLicence;
            private bool mIsAlowTargets;

            [System.ComponentModel.Browsable(false)]
            public new Guid Licence
            {
                get
                {
                    return this.mLicence;
                }
                set
                {
                    this.mLicence = value;
                }
            }

            [System.ComponentModel.Browsable(false)]
            public new bool IsAlowTargets
            {
                get
                {
                    return this.mIsAlowTargets;
                }
                set
                {
                    this.mIsAlowTargets = value;
                }
            }
        }

        /// <summary>
        /// Re-declares Licence, IsAlowTargets and IsActive as non-browsable, so Name and
        /// Certificate are the only properties without that mark. FillFields uses this holder when
        /// the tooltip check and one of the parent checks match.
        /// </summary>
        public class PropertiesHolderNoLicNoAllowTargetsNoActive : PropertiesHolder
        {
            private Guid mLicence;
            private bool mIsAlowTargets;
            private bool mIsActive;

            [System.ComponentModel.Browsable(false)]
            public new Guid Licence
            {
                get
                {
                    return this.mLicence;
                }
                set
                {
                    this.mLicence = value;
                }
            }

            [System.ComponentModel.Browsable(false)]
            public new bool IsAlowTargets
            {
                get
                {
                    return this.mIsAlowTargets;
                }
                set
                {
                    this.mIsAlowTargets = value;
                }
            }

            [System.ComponentModel.Browsable(false)]
            public new bool IsActive
            {
                get
                {
                    return this.mIsActive;
                }
                set
                {
                    this.mIsActive = value;
                }
            }
        }
    }
}
