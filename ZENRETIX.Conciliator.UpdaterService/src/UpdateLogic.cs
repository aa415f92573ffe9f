/*
 * Checks the installed files of up to four configured applications against a remote updater and
 * overwrites outdated ones with bytes fetched from it. StartUpdateCheck logs on through the lazily
 * created WCFClient property. CheckForUpdates then handles each type whose folder is set in app
 * settings: GetUpdates compares local versions from GetLocalVersion with the server, the matching
 * processes or Windows service are stopped, UpdateApplication downloads each file and WriteFile
 * overwrites it, and services are started again. CheckHostRunning then starts the host service if
 * it is stopped, and the client is stopped and dropped so the next run creates a new one. Most
 * helpers log their own errors and return defaults, so one failing file or service rarely ends the
 * whole run.
 */
using System;
using System.Net;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceProcess;
using System.Configuration;
//User defined Libraries
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;
using ZENRETIX.Conciliator.UpdaterService;

namespace ZENRETIX.Conciliator.UpdaterService
{
    /// <summary>
    /// This is the main class of the updater logic
    /// </summary>
    public class UpdateLogic
    {

        #region Fields
        //Format DateTime string
        const string cFORMAT_DATE_TIME_STRING = "{0:yyyy.MM.dd HH:mm:ss}";
        //Extension used for libraries
        const string cEXTENSION_LIBRARY = ".DLL";
        //Extension used for executables
        const string cEXTENSION_EXECUTABLE = ".EXE";
        /// <summary>
        /// Backing field for the WCFClient property; null means no client exists yet, and the next
        /// read of the property creates and starts one.
        /// </summary>
        WCFClient mWCFClient;
        #endregion

        #region Properties

        /// <summary>
        /// WCF Client for communication
        /// </summary>
        public WCFClient WCFClient
        {
            get
            {
                // A client is built only on the first read or after the field was reset to null;
                // StartHost is called once per new client, and the caller that triggers the
                // creation waits 2 seconds before the instance is returned.
                if (mWCFClient == null)
                {
                    mWCFClient = new WCFClient();
                    mWCFClient.StartHost();
                    System.Threading.Thread.Sleep(2000);
                }
                return mWCFClient;
            }
            set
            {
                // Assigning null is how StartUpdateCheck discards a client; the next get then
                // builds and starts a new one, including the 2 second wait.
                mWCFClient = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public UpdateLogic()
        {
        }

        /// <summary>
        /// Starts the Check for updates and applying of them
        /// </summary>
        public void StartUpdateCheck()
        {
            try
            {
                // Reading the property here creates and starts the client before any server calls;
                // later calls go through the property and receive this same instance.
                WCFClient oWCFClient = this.WCFClient;
                string sServerName = Dns.GetHostName();
                string sServerIP = getLocalIP();
                string sUserWin = "";
                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    sUserWin = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
                }
                // A missing ClientID setting makes the AppSettings indexer return null, and
                // ToString then throws; that exception lands in the catch below and is logged
                // without contacting the updater.
                string sClientID = ConfigurationManager.AppSettings["ClientID"].ToString();

                //Check if the client has enough rights to get the information requested
                bool bAccess = this.WCFClient.WCFUpdater.LogonDMZUpdater(sClientID, sServerIP, sServerName, sUserWin);

                // Only a true logon result leads to any work. CheckForUpdates runs before
                // CheckHostRunning, so the host service is checked after any stop and restart done
                // during updating; if either throws, the catch below runs and StopHost is not
                // reached.
                if (bAccess)
                {
                    //Start the check for updates
                    CheckForUpdates();

                    //Check if Host is Running
                    CheckHostRunning();

                    //Close Conection
                    this.WCFClient.StopHost();
                    // Clearing the field after StopHost means the next StartUpdateCheck goes
                    // through the getter again and starts a fresh client.
                    this.WCFClient = null;
                }
                else
                {
                    // On a refused logon nothing is checked or stopped, and the current client
                    // stays in the field for the next run.
                    string strMsg = "You don't have the corresponding authorisation for the update service!";
                    strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      strMsg);
                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
                }
            }
            catch (Exception oEx)
            {
                // The client reference is dropped here so the next run builds a new one; errors
                // raised inside the try are logged rather than rethrown to the caller.
                this.WCFClient = null;
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }

        /// <summary>
        /// Gets the local IP.
        /// </summary>
        /// <returns></returns>
        private string getLocalIP()
        {
            // Stays empty when no address passes the filter below, and that empty value is what
            // gets sent at logon.
            string sLocalIP = "";
            try
            {

                string sHostName = Dns.GetHostName();
                IPHostEntry oIpEntry = Dns.GetHostEntry(sHostName);

                //GetIP Adress
                foreach (IPAddress oIP in oIpEntry.AddressList)
                {
                    // Each address that is not the loopback literal and whose text does not start
                    // with "169" overwrites the previous pick, so the last qualifying entry in
                    // AddressList wins. IPv6 entries are compared as text the same way; with a
                    // list of loopback, one LAN address and then a second LAN address, the second
                    // one is returned.
                    if (oIP.ToString() != "127.0.0.1" && oIP.ToString().Substring(0, 3) != "169")
                        sLocalIP = oIP.ToString();
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                  MethodBase.GetCurrentMethod().Name,
                                                  oEx.Message);
                // Lookup failures are wrapped with assembly, class and method context and
                // rethrown; StartUpdateCheck catches them before logon is attempted.
                throw new Exception(strMsg, oEx);
            }
            return sLocalIP;
        }
        /// <summary>
        /// Stops the Update check.
        /// </summary>
        public void StopUpdateCheck()
        {
            try
            {
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }

        /// <summary>
        /// Checks for updates, obtains the assemblies that are to be updated and updates the application
        /// </summary>
        private void CheckForUpdates()
        {
            Hashtable oUpdates;
            // The four types are handled in a fixed order, applications before services. A type is
            // skipped when GetAppFolder returns an empty string, and its programs are only stopped
            // when GetUpdates found at least one outdated file.
            try
            {
                // Execute the update of the applications (Importer & Configurator) -> if defined
                if (GetAppFolder(UpdateType.Importer) != "")
                {
                    oUpdates = GetUpdates(UpdateType.Importer);

                    //Update the application
                    if (oUpdates != null && oUpdates.Count > 0)
                    {
                        //Kill all Importers before Update
                        KillRunningInstance("ZENRETIX.Conciliator.Importer");

                        //Wait 5 seconds until all processes are killed
                        System.Threading.Thread.Sleep(5000);

                        // Processes are matched by name, not by path, so every running instance on
                        // the machine is ended; the 5 second pause gives them time to exit before
                        // their files are overwritten.
                        UpdateApplication(UpdateType.Importer, oUpdates);
                    }
                }

                if (GetAppFolder(UpdateType.Configurator) != "")
                {
                    oUpdates = GetUpdates(UpdateType.Configurator);

                    //Update the application
                    if (oUpdates != null && oUpdates.Count > 0)
                    {
                        //Kill all Configurators before Update
                        KillRunningInstance("ZENRETIX.Conciliator.Configurator");

                        //Wait 5 seconds until all processes are killed
                        System.Threading.Thread.Sleep(5000);

                        UpdateApplication(UpdateType.Configurator, oUpdates);
                    }
                }

                // Execute the update of the services (ClientService & HostService) -> if defined
                if (GetAppFolder(UpdateType.ConciliatorClient) != "")
                {
                    oUpdates = GetUpdates(UpdateType.ConciliatorClient);

                    //Update the application
                    if (oUpdates != null && oUpdates.Count > 0)
                    {
                        // StopService can take about 65 seconds and kills the named process if it
                        // is still running. The service is started again after the write step even
                        // if some downloads failed, because UpdateApplication logs its errors
                        // instead of throwing.
                        StopService("Conciliator.Client", "ZENRETIX.Conciliator.ClientService");
                        UpdateApplication(UpdateType.ConciliatorClient, oUpdates);
                        StartService("Conciliator.Client");
                    }
                }

                if (GetAppFolder(UpdateType.ConciliatorHost) != "")
                {
                    oUpdates = GetUpdates(UpdateType.ConciliatorHost);

                    //Update the application
                    if (oUpdates != null && oUpdates.Count > 0)
                    {
                        // Same stop, write and start sequence for the host service; the process
                        // name differs from the service name, so both names are passed.
                        StopService("Conciliator.Host", "ZENRETIX.Conciliator.HostService");
                        UpdateApplication(UpdateType.ConciliatorHost, oUpdates);
                        StartService("Conciliator.Host");
                    }
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                  MethodBase.GetCurrentMethod().Name,
                                                  oEx.Message);
                // Any exception that escapes the helpers is wrapped with context and rethrown, so
                // StartUpdateCheck logs it and skips CheckHostRunning and StopHost.
                throw new Exception(strMsg, oEx);
            }
        }

        /// <summary>
        /// Check if Host Service is Running
        /// </summary>
        private void CheckHostRunning()
        {
            // Runs after every successful logon whether or not anything was updated, so a host
            // service found stopped is started; StartService leaves it alone when it is already
            // running.
            try
            {
                // Start the Host Service -> if defined
                if (GetAppFolder(UpdateType.ConciliatorHost) != "")
                {
                    StartService("Conciliator.Host");
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                  MethodBase.GetCurrentMethod().Name,
                                                  oEx.Message);
                throw new Exception(strMsg, oEx);
            }
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        private void StartService(string serviceName)
        {
            // Only a Stopped service is started; running, paused or pending states are left as
            // they are. If the service does not reach Running within 30 seconds, WaitForStatus
            // throws a timeout exception, which is logged here, and the 5 second pause is skipped.
            try
            {
                ServiceController myService = new ServiceController();
                myService.ServiceName = serviceName;

                //Refresh the current information
                myService.Refresh();

                //Check if the service is stopped
                if (myService.Status == ServiceControllerStatus.Stopped)
                {
                    //Starts the Service
                    myService.Start();

                    //Wait 30 seconds until the service is started 
                    myService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));

                    // Wait 5 seconds
                    System.Threading.Thread.Sleep(5000);
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                  MethodBase.GetCurrentMethod().Name,
                                                  oEx.Message);
                // Errors are logged and swallowed, so a service that cannot start does not stop
                // the remaining update steps.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <param name="serviceName">Name of the service to be stopped.</param>
        /// <param name="processName">Name of the process to be killed if still running.</param>
        private void StopService(string serviceName, string processName)
        {
            try
            {
                ServiceController myService = new ServiceController();
                myService.ServiceName = serviceName;

                //Refresh the current information
                myService.Refresh();

                // Only a Running service is stopped and its process killed. In any other state,
                // including stopped or stop pending, the method returns at once, and
                // CheckForUpdates writes the files without killing anything.
                if (myService.Status == ServiceControllerStatus.Running)
                {
                    // Stops the Service
                    myService.Stop();

                    //Wait 30 seconds until the service is stopped 
                    myService.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));

                    //Wait 30 seconds until all susidiariy applications (host client) are stopped
                    System.Threading.Thread.Sleep(30000);

                    // Kill the process manually if still running
                    KillRunningInstance(processName);

                    // Wait 5 seconds
                    System.Threading.Thread.Sleep(5000);
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                // Failures are only logged. A timeout in WaitForStatus skips both the 30 second
                // pause and the kill, and CheckForUpdates still goes on to overwrite the files.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }



        /// <summary>
        /// Kills the Specified process name instance if it exists
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        private void KillRunningInstance(string processName)
        {
           
            // ProcessName carries no file extension, so callers pass the bare program name, and
            // the comparison ignores case. If killing one process throws, for example on denied
            // access, the catch logs it and the remaining processes in the array are not examined.
            try
            {
                //Get all processes
                Process[] oProcesses = System.Diagnostics.Process.GetProcesses(System.Environment.MachineName);

                //Read all processes in a loop
                foreach (Process oProcess in oProcesses)
                {
                    //Check the name of the Process
                    if (oProcess.ProcessName.ToLower() == processName.ToLower())
                    {
                        //Kill the Process
                        oProcess.Kill();
                    }
                }

            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }

        /// <summary>
        /// Get the available updates
        /// </summary>
        /// <returns></returns>
        private Hashtable GetUpdates(UpdateType updateType)
        {
            Hashtable oUpdates = null;
            string sLocalVersion;
            ArrayList oAssemblies;
            try
            {
                // The table is created before the server call, so callers get an empty table
                // rather than null when GetAssemblies fails. Keys are file names from the server
                // and values are the local version strings.
                oUpdates = new Hashtable();

                //Get How many applications are configured
                oAssemblies = this.WCFClient.WCFUpdater.GetAssemblies(updateType);

                //Check all applications configured
                foreach (string sAssemblyName in oAssemblies)
                {
                    long iNumber = 0;
                    sLocalVersion = GetLocalVersion(updateType, sAssemblyName);

                    // A file missing locally yields an empty version and is skipped, so this path
                    // only replaces files that already exist in the application folder.
                    if (sLocalVersion != "")
                    {
                        // If GetNumberFromStr throws, for example on a number too large for a
                        // long, the catch below ends the loop, and only the entries added so far
                        // are returned.
                        iNumber = GetNumberFromStr(sLocalVersion);
                        if (this.WCFClient.WCFUpdater.HasNewFileVersion(updateType, sAssemblyName, sLocalVersion))
                        {
                            // Hashtable.Add throws on a duplicate key, which would also end the
                            // loop through the catch.
                            oUpdates.Add(sAssemblyName, sLocalVersion);
                        }
                    }
                }

            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
            return oUpdates;
        }
        /// <summary>
        /// Strs to number.
        /// </summary>
        /// <param name="str">The STR.</param>
        /// <returns></returns>
        private long GetNumberFromStr(string str) //convert a string to number
        {
            string NumberString = "";
            try
            {
                str = str.Trim();
                NumberString = string.Join(null, System.Text.RegularExpressions.Regex.Split(str, @"[^\d]", System.Text.RegularExpressions.RegexOptions.Compiled));
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }

            // The conversion sits outside the try. An input with no digits leaves an empty string,
            // and Convert.ToInt64 throws a FormatException to the caller. A digit run longer than
            // a long can hold throws an OverflowException; a four-part version with five-digit
            // parts has 20 digits and overflows.
            return Convert.ToInt64(NumberString);
        }

        /// <summary>
        /// Gets the local version from specified file.
        /// </summary>
        /// <param name="updateType">Update type</param>
        /// <param name="sAssemblyName">Name of the assembly to get the version from.</param>
        /// <returns></returns>
        private string GetLocalVersion(UpdateType updateType, string sAssemblyName)
        {
            AssemblyName oAssemblyName;
            FileInfo oFile;
            DateTime oLastWriteTime;
            string sAppPath = String.Empty;
            string sFilePath = String.Empty;

            string sVersion = "";
            try
            {
                //Get full Path
                sAppPath = GetAppFolder(updateType);
                // The folder setting is joined to the file name without a separator, so it must
                // end with one for the path to point inside the folder.
                sFilePath = sAppPath + sAssemblyName;

                //Get info of File
                oFile = new FileInfo(sFilePath);

                // Check if the file exists
                if (oFile.Exists)
                {
                    //Check if the file is a library assembly (has Version Information) or an executable (Has dates of Updating)
                    switch (oFile.Extension.ToUpper())
                    {
                        case cEXTENSION_LIBRARY:
                            //Library Files
                            oAssemblyName = AssemblyName.GetAssemblyName(sFilePath);
                            sVersion = oAssemblyName.Version.ToString();
                            break;
                        case cEXTENSION_EXECUTABLE:
                            //Executable file
                            oAssemblyName = AssemblyName.GetAssemblyName(sFilePath);
                            sVersion = oAssemblyName.Version.ToString();
                            break;
                        // Any other extension uses the last write time in the constant's
                        // year-to-second pattern, so such files are compared with the server by
                        // timestamp text.
                        default:
                            // Other files (assume with time stamp versioning)
                            oLastWriteTime = oFile.LastWriteTime;
                            sVersion = String.Format(cFORMAT_DATE_TIME_STRING, oLastWriteTime);
                            break;
                    }
                }
                else
                {
                    // An empty result is the signal GetUpdates uses to skip the file.
                    sVersion = String.Empty;
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                  MethodBase.GetCurrentMethod().Name,
                                                  oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
            return sVersion;
        }

        /// <summary>
        /// Updates the application
        /// </summary>
        /// <param name="updateType">Update type</param>
        /// <param name="oUpdates">Table of Updates</param>
        private void UpdateApplication(UpdateType updateType, Hashtable oUpdates)
        {

            // Entries are downloaded and written one after another. WriteFile logs its own
            // failures, so the loop continues past them, but an exception from GetFile ends the
            // loop through the catch and leaves the remaining files unchanged.
            try
            {
                //Read all updates
                foreach (DictionaryEntry de in oUpdates)
                {
                    //Get value and vey
                    string sValue = (string)de.Value;
                    string sKey = (string)de.Key;

                    //Get bytes from server
                    byte[] oByte = this.WCFClient.WCFUpdater.GetFile(updateType, sKey);

                    //Write the File
                    WriteFile(updateType, oByte, sKey);
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }

        }

        /// <summary>
        /// Writes the file.
        /// </summary>
        /// <param name="updateType">Update type</param>
        /// <param name="oByte">The byte representation of the file</param>
        /// <param name="sAssemblyName">Name of the assembly.</param>
        private void WriteFile(UpdateType updateType, byte[] oByte, string sAssemblyName)
        {
            BinaryWriter oWriter;
            Stream oFs = null;
            try
            {
                //Get the File Name
                string sAppFolder = GetAppFolder(updateType);
                // The path is built the same way as in GetLocalVersion. FileMode.Create creates
                // the file or truncates an existing one, so the old content is gone as soon as the
                // open succeeds.
                string sFilePath = sAppFolder + sAssemblyName;

                //Create the File
                oFs = File.Open(sFilePath, FileMode.Create);
                oWriter = new BinaryWriter(oFs);
                oWriter.Write(oByte);

                //Close the File
                oWriter.Close();
                // Closing the writer already closes the underlying stream, and closing the stream
                // a second time has no further effect.
                oFs.Close();

                //Log file update
                string strMsg = String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      "File updated: " + sAssemblyName);
                // One info entry is logged for each file replaced, naming that file.
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);

            }
            catch (Exception oEx)
            {
                //Close the File if it was opened
                if (oFs != null)
                    oFs.Close();

                // The stream is closed in the catch whenever the open succeeded, so a failed write
                // does not hold the file open. The error is logged and not rethrown.
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
        }
        /// <summary>
        /// Gets the app folder.
        /// </summary>
        /// <param name="updateType">Update type</param>
        /// <returns></returns>
        private string GetAppFolder(UpdateType updateType)
        {
            // An empty result means the type is not configured, and every caller treats it as a
            // reason to skip that type. A missing key makes the indexer return null and ToString
            // throw; the error is logged and the empty default is returned, so the type is skipped
            // in that case too.
            string sPath = "";
            try
            {
                //Get The folder of the application
                switch (updateType)
                {
                    case UpdateType.Importer:
                        sPath = ConfigurationManager.AppSettings["ImporterPath"].ToString();
                        break;
                    case UpdateType.Configurator:
                        sPath = ConfigurationManager.AppSettings["ConfiguratorPath"].ToString();
                        break;
                    case UpdateType.ConciliatorClient:
                        sPath = ConfigurationManager.AppSettings["ConciliatorClientPath"].ToString();
                        break;
                    case UpdateType.ConciliatorHost:
                        sPath = ConfigurationManager.AppSettings["ConciliatorHostPath"].ToString();
                        break;
                }
            }
            catch (Exception oEx)
            {
                string strMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                      MethodBase.GetCurrentMethod().Name,
                                                      oEx.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, strMsg);
            }
            return sPath;
        }
        #endregion
    }
}
