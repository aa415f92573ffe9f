/*
 * Installs and uninstalls the updater as a Windows service, letting one binary be registered under
 * different service names. Before install and before uninstall it finds the folder of the assembly
 * being installed, loads that assembly's .config file, and reads the appSettings "ServiceName"
 * value. If that key is absent it uses "Conciliator.Updater". The chosen name is written onto the
 * service installer before the base installer runs. The configuration document is shared state:
 * Init loads it and SetServiceName queries it.
 */
using System;
using System.Xml;
using System.Reflection;
using System.ServiceProcess;
using ZENRETIX.Conciliator.UtilityLayer;
using System.Configuration.Install;
using System.ComponentModel;
using System.Xml.XPath;

namespace ZENRETIX.Conciliator.UpdaterService
{
    /// <summary>
    /// RunInstaller(true) lets the .NET install tooling find and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private const string cCONFIG_SERVICENAME = "ServiceName";
        /// <summary>
        /// Created lazily by the XmlDocument property and filled by Init.
        /// </summary>
        private XmlDocument moDocument;

        internal ServiceProcessInstaller ServiceProcessInstaller1;
        /// <summary>
        /// Holds the designer default name until SetServiceName overwrites it during install or
        /// uninstall.
        /// </summary>
        internal ServiceInstaller ServiceInstaller1;
        // Required designer variable.
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            // Required for Designer support.
            InitializeComponent();
        }

        /// <summary>
        /// Configuration document
        /// </summary>
        public XmlDocument XmlDocument
        {
            get
            {
                // Creating the document on first read lets Init call Load through the property
                // without a null check.
                if ((moDocument == null))
                    moDocument = new XmlDocument();

                return moDocument;
            }
            set
            {
                moDocument = value;
            }
        }
        

        /// <summary>
        /// Event executed before intallation 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MyBeforeInstall(Object sender, InstallEventArgs e)
        {            
            // The name must be set here because the base installer registers the service after the
            // BeforeInstall event.
            SetServiceName();
        }

        /// <summary>
        /// Event executed before uninstallation 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MyBeforeUninstall(Object sender, InstallEventArgs e)
        {            
            // Uninstall must use the same configured name as install, or it would target the
            // default service instead of a renamed instance.
            SetServiceName();
        }

        /// <summary>
        /// Sets Name as defined in configuration file
        /// </summary>
        public void SetServiceName()
        {
            try
            {
                //Get Path                
                string path = Context.Parameters["assemblypath"];
                // Strips the file name from the assembly path, so "C:\svc\Updater.exe" becomes
                // "C:\svc". A path with no backslash makes Substring throw, and the catch below
                // wraps that error.
                int pos = path.LastIndexOf(@"\");
                path = path.Substring(0, pos);

                //Initialization of configuration document
                Init(path);

                // Finds the appSettings "add" element whose key is "ServiceName". Only the first
                // match is used.
                XmlElement node = (XmlElement)this.XmlDocument.SelectSingleNode("configuration/appSettings/add[@key = '" + cCONFIG_SERVICENAME + "']");

                string service_name;

                if ((node != null))
                {
                    service_name = node.GetAttribute("value");
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, "Install Instance: " + service_name);
                }
                else
                {
                    // This default matches the names set in InitializeComponent.
                    service_name = "Conciliator.Updater";
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, "Install default Instance");
                }

                // This can be any name you like and will show up in the Services tool.  
                this.ServiceInstaller1.DisplayName = service_name;
                // The display name and the service name are kept identical.
                this.ServiceInstaller1.ServiceName = service_name;            
                
            }
            catch (Exception ex)
            {                
                // Rethrows with the assembly, class and method names and keeps the original as the
                // inner exception, so the install stops with a traceable message.
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                                                                             MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                                                                              MethodInfo.GetCurrentMethod().Name,
                                                                                                              ex.Message);
                throw new Exception(message,ex);
            }            
        }


        /// <summary>
        /// Initialization of configuration document
        /// </summary>
        /// <param name="path"></param>
        public void Init(string path)
        {
            try
            {
                // Adds a trailing backslash if missing, so "C:\svc" leads to
                // "C:\svc\Updater.exe.config".
                if ((path.Substring(path.Length - 1, 1) != @"\"))
                    path = path + @"\";

                // ManifestModule.Name is the module file name, for example "Updater.exe", so this
                // builds the standard application config file name.
                string configPath = path + Assembly.GetExecutingAssembly().ManifestModule.Name + ".config";

                //Loading 
                XmlDocument.Load(configPath);                                
                                
            }
            catch (Exception ex)
            {                
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                                                                             MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                                                                              MethodInfo.GetCurrentMethod().Name,
                                                                                                              ex.Message);
               
                throw new Exception(message,ex);
            }        
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only disposes managed components when called from Dispose rather than from a
            // finalizer.
            if (disposing)
            {
                if (!(components == null))
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.ServiceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.ServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            //
            // ServiceProcessInstaller1
            //
            this.ServiceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ServiceProcessInstaller1.Password = null;
            this.ServiceProcessInstaller1.Username = null;
            this.BeforeInstall+=new InstallEventHandler(MyBeforeInstall);
            this.BeforeUninstall += new InstallEventHandler (MyBeforeUninstall);

            //
            // ServiceInstaller1
            //
            this.ServiceInstaller1.DisplayName = "Conciliator.Updater";
            this.ServiceInstaller1.ServiceName = "Conciliator.Updater";            
            this.ServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            
            //
            // ProjectInstaller
            //
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ServiceProcessInstaller1,
            this.ServiceInstaller1});
        }
        #endregion
    }
    

}
