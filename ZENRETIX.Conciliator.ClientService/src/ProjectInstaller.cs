namespace ZENRETIX.Conciliator.ClientService
{
    using System;
    using System.Reflection;
    using System.Xml;
    using ZENRETIX.Conciliator.UtilityLayer;
    using ZENRETIX.Conciliator.NetLib;
    using ZENRETIX.Conciliator.Shared;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.ServiceProcess;

    /// <summary>
    /// Runs under InstallUtil; both installers are added in InitializeComponent, and the service
    /// name is settled in the BeforeInstall and BeforeUninstall handlers.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Members

        internal ServiceProcessInstaller ServiceProcessInstaller1;
        internal ServiceInstaller ServiceInstaller1;

        private XmlDocument moDocument;

        #endregion

        #region Controls Code
        /// <summary>
        /// Only components is disposed here; the child installers are released through the base
        /// class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.ServiceProcessInstaller1 = new ServiceProcessInstaller();
            this.ServiceInstaller1 = new ServiceInstaller();
            // 
            // ServiceProcessInstaller1
            // 
            this.ServiceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ServiceProcessInstaller1.Password = null;
            this.ServiceProcessInstaller1.Username = null;
            // 
            // ProjectInstaller
            // 
            this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.MyBeforeInstall);
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.MyBeforeUninstall);
            // 
            // ServiceInstaller1
            // 
            this.ServiceInstaller1.DisplayName = "Conciliator.Client";
            this.ServiceInstaller1.ServiceName = "Conciliator.Client";
            this.ServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // Installer1
            // 
            this.Installers.AddRange(new Installer[] { this.ServiceProcessInstaller1, this.ServiceInstaller1 });
        }

        //NOTE: The following procedure is required by the Component Designer
        //It can be modified using the Component Designer.  Do not modify it
        //using the code editor.
        #endregion

        #region Declarations

        private System.ComponentModel.IContainer components = null;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectInstaller()
        {
            //This call is required by the Component Designer.
            InitializeComponent();
        }

        #region Public Properties

        /// <summary>
        /// Get and set xmldocument
        /// </summary>
        public XmlDocument XmlDocument
        {
            // Created on first read, so Init can call Load without a prior setter call.
            get
            {
                if (this.moDocument == null)
                {
                    this.moDocument = new XmlDocument();
                }
                return this.moDocument;
            }
            set
            {
                this.moDocument = value;
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// BeforeInstall Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MyBeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // The name must be set before the base installer registers the service, or the
            // designer default is used.
            this.SetServiceName();
        }

        /// <summary>
        /// BeforeUninstall Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MyBeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Uninstall reads the same config key, so the name removed matches the one installed;
            // if ServiceName changes in between, the wrong service is targeted.
            this.SetServiceName();
        }

        /// <summary>
        /// This function adds the ServiceName in the Display name and Name properties of the Service.
        /// This can be used to install multiple instance of the windows service
        /// </summary>
        public void SetServiceName()
        {
            try
            {
                XmlElement xmlElement;
                // assemblypath is the full path of the service executable, for example
                // C:\Svc\ZENRETIX.Conciliator.ClientService.exe.
                string sAssemblyPath = Context.Parameters["assemblypath"];

                // Cuts at the last backslash to keep the folder, giving C:\Svc; a path with no
                // backslash makes Substring throw, and the catch below wraps it.
                int iPathLength = sAssemblyPath.LastIndexOf("\\");
                sAssemblyPath = sAssemblyPath.Substring(0, iPathLength);

                this.Init(sAssemblyPath);

                // Get the SelectSingleNode
                xmlElement = (XmlElement)this.XmlDocument.SelectSingleNode("configuration/appSettings/add[@key = 'ServiceName']");

                //check if node is exist
                if (xmlElement != null)
                {
                    //Get the value of tag Value
                    string sServiceName = xmlElement.GetAttribute("value");
                    // Several copies can be installed from different folders, each with its own
                    // ServiceName in its config.
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, "Install Instance: " + sServiceName);

                    // DisplayName and ServiceName are kept identical in both branches.
                    ServiceInstaller1.DisplayName = sServiceName;

                    // Set the Service Name
                    ServiceInstaller1.ServiceName = sServiceName;
                }
                else
                {
                    //Set the value attribute to service Name Variable.
                    string sServiceName = "Conciliator.Client";
                    // With no ServiceName key the name falls back to the designer default, so only
                    // one such copy can be registered.
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, "Install default Instance");

                    ServiceInstaller1.DisplayName = sServiceName;

                    // Set the Service Name
                    ServiceInstaller1.ServiceName = sServiceName;
                }
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                // Rethrowing makes the install or uninstall fail instead of registering under a
                // wrong name.
                throw new Exception(sMessage, ex);
            }
        }

        /// <summary>
        /// Load XmlDocument
        /// </summary>
        /// <param name="path"></param>
        public void Init(string path)
        {
            try
            {
                // Check if last character is '\' then add the config name
                if (path.Substring(path.Length - 1, 1) != "\\")
                {
                    // Guarantees exactly one separator before the file name; an empty path makes
                    // Substring throw here.
                    path += "\\";
                }

                // ManifestModule.Name includes the extension, so this yields
                // ZENRETIX.Conciliator.ClientService.exe.config.
                string configfile = path + Assembly.GetExecutingAssembly().ManifestModule.Name + ".config";

                this.XmlDocument.Load(configfile);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                throw new Exception(sMessage, ex);
            }
        }
        #endregion
    }
}
