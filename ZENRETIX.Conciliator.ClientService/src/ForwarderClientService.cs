/*
 * Runs as a service that, on its first timer tick, starts forwarding for each licensed active
 * target configured in TargetSection. Depending on the StartMode setting, this forwarding runs
 * either inside this process or as separate ClientProcess executables. The constructor reads the
 * interval and mode and builds the timer. OnStart kills other copies of the service and enables
 * the timer; OnTimer then does the start-up once, guarded by mIsStarted, and on later ticks only
 * reapplies a memory limit. In-process mode keeps the created Forward and SSLForward objects in
 * two lists that OnStop walks to stop them, while process mode stops by killing the worker
 * processes. BroadcastObject wraps a single proxy StartSession call.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using ZENRETIX.Conciliator.CoreLib;
using ZENRETIX.Conciliator.UtilityLayer;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.ClientService
{
    public class ForwarderClientService : System.ServiceProcess.ServiceBase
    {
        #region Constants

        /// <summary>
        /// Key of the appSettings entry giving the timer period in seconds; Init multiplies it by
        /// 1000, so a value of 30 becomes a 30000 ms interval.
        /// </summary>
        private const String cCONFIG_SERVICEINTERVAL = "ServiceInterval";

        #endregion

        /// <summary>
        /// Stopped inside OnTimer while a tick runs and started again at its end, so Elapsed
        /// handlers do not overlap; OnStart, OnStop, OnPause and OnContinue switch it through
        /// Enabled.
        /// </summary>
        protected System.Timers.Timer timer;
        /// <summary>
        /// Forward objects created on the first tick in in-process mode; OnStop stops each one
        /// through a copy of this list.
        /// </summary>
        protected System.Collections.ArrayList mForwardList;
        /// <summary>
        /// SSLForward objects, added only for targets with TargetSSL set, and stopped by OnStop in
        /// the same way as ForwardList.
        /// </summary>
        protected System.Collections.ArrayList mSSLForwardList;
        /// <summary>
        /// False until OnTimer completes a start-up pass without an exception; OnStop sets it back
        /// to false so that a later tick runs the start-up again.
        /// </summary>
        private Boolean mIsStarted;
        /// <summary>
        /// StartMode setting, lowercased so that "Process" in the config also selects
        /// worker-process mode; any other value means in-process forwarding.
        /// </summary>
        private String mStartMode;
        /// <summary>
        /// Created afresh on each start-up pass and handed to every Forward and SSLForward built in
        /// that pass, so they all share one table.
        /// </summary>
        private Hashtable mMacList;
        /// <summary>
        /// One WCFClient per HostID; targets that share a HostID reuse the same client.
        /// </summary>
        private Hashtable mWCFClients;

        #region Public Properties


        /// <summary>
        /// Created on first read, so callers never get null; assigning null makes the next read
        /// create a new empty list.
        /// </summary>
        public System.Collections.ArrayList ForwardList
        {
            get
            {
                if (mForwardList == null)
                {
                    mForwardList = new System.Collections.ArrayList();
                }
                return mForwardList;
            }
            set
            {
                mForwardList = value;
            }
        }

        /// <summary>
        /// Uses the same lazy creation as ForwardList.
        /// </summary>
        public System.Collections.ArrayList SSLForwardList
        {
            get
            {
                if (mSSLForwardList == null)
                {
                    mSSLForwardList = new System.Collections.ArrayList();
                }
                return mSSLForwardList;
            }
            set
            {
                mSSLForwardList = value;
            }

        }


        #endregion


        //This has been added to designer generated code
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent sets ServiceName before Init reads configuration and builds the
        /// timer.
        /// </summary>
        public ForwarderClientService()
        {
            this.InitializeComponent();

            this.Init();
        }


        public void Init()
        {
            try
            {
                // A missing key makes ToString throw and a non-numeric value makes ToInt32 throw;
                // either is logged below and the timer is left unset.
                int iServiceInterval = Convert.ToInt32(ConfigurationManager.AppSettings[ForwarderClientService.cCONFIG_SERVICEINTERVAL].ToString());

                mStartMode = ConfigurationManager.AppSettings["StartMode"].ToString().ToLower();

                // Lets the service control manager deliver OnPause and OnContinue.
                this.CanPauseAndContinue = true;

                if (mStartMode != "process")
                {
                    // Called only in in-process mode, where the forwarding threads run inside this
                    // service.
                    SharedFunctions.ThreadPoolSize(3000, 3000);
                }


                // An interval of 0 or less makes the Interval setter throw after the timer exists
                // but before Elapsed is wired to OnTimer.
                this.timer = new System.Timers.Timer();
                // Set the timer interval
                this.timer.Interval = iServiceInterval * 1000;
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                // Builds one line such as "Error in Assembly: <module> --> Class:
                // ForwarderClientService --> Method: Init: <message>"; the other catch blocks in
                // these files use the same format.
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        protected override void OnStart(string[] args)
        {
            // Kills any other process whose ProcessName matches the service executable, then
            // enables the timer, so the first start-up pass runs one interval later rather than at
            // once.
            KillOtherRunningInstance("ZENRETIX.Conciliator.ClientService");
            timer.Enabled = true;
        }

        protected override void OnStop()
        {
            try
            {
                // Disabled first so that no tick starts new forwarders while the existing ones are
                // being stopped.
                timer.Enabled = false;

                if (mStartMode != "process")
                {
                    // Iterates a shallow copy, so a change to ForwardList during a Stop call
                    // cannot invalidate the enumerator.
                    var forwarderList = (ArrayList)ForwardList.Clone();
                    var iterateForwardList = forwarderList.GetEnumerator();
                    Forward forward;
                    SSLForward sslForward;

                    while (iterateForwardList.MoveNext())
                    {
                        forward = (Forward)iterateForwardList.Current;
                        forward.Stop();
                    }

                    // Stops the SSL forwarders through a copy of their list in the same way.
                    iterateForwardList = ((ArrayList)SSLForwardList.Clone()).GetEnumerator();

                    while (iterateForwardList.MoveNext())
                    {
                        sslForward = (SSLForward)iterateForwardList.Current;
                        sslForward.Stop();
                    }

                    TargetSection targets = (TargetSection)ConfigurationManager.GetSection("TargetSection");
                    int targetCount = targets.TargetEntries.Count;
                    // Waits three seconds after the stop calls in in-process mode, and then a
                    // further five seconds below, eight seconds in all.
                    Thread.Sleep(3000);

                }
                else
                {
                    // In process mode the workers are separate executables, so they are ended by
                    // killing them.
                    KillRunningInstance("ZENRETIX.Conciliator.ClientProcess");
                }

                Thread.Sleep(5000);

                // Set back to false so that OnTimer runs the start-up pass again once the timer is
                // re-enabled.
                mIsStarted = false;
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// The name of a process; Mono lists a managed program as mono-sgen, its exe name stands in its
        /// command line (the last .exe there, after mono-service.exe for a service).
        /// </summary>
        private static String GetProcessName(Process process)
        {
            String name = process.ProcessName;
            try
            {
                // Reading /proc fails when the process has already exited or the file is
                // unreadable, and the empty catch then keeps ProcessName; the trailing empty field
                // after the last \0 never ends in .exe, so it is ignored.
                if (name.StartsWith("mono"))
                    foreach (String arg in System.IO.File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'))
                        if (arg.EndsWith(".exe"))
                            name = System.IO.Path.GetFileNameWithoutExtension(arg);
            }
            catch
            {
            }
            return name;
        }

        /// <summary>
        /// Kills every local process whose name, as resolved by GetProcessName, matches processName
        /// ignoring case.
        /// </summary>
        private void KillRunningInstance(String processName)
        {
            Process[] processes;

            try
            {
                // An exception, for example from Kill on a process that has just exited or cannot
                // be accessed, ends the loop and is logged, so any later matching processes are
                // left running.
                processes = Process.GetProcesses(Environment.MachineName);

                foreach (Process currentProcess in processes)
                {
                    if (GetProcessName(currentProcess).ToLower() == processName.ToLower())
                    {
                        currentProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Works like KillRunningInstance but compares the raw ProcessName and spares the current
        /// process, so the service never kills itself.
        /// </summary>
        private void KillOtherRunningInstance(String processName)
        {
            Process[] processes;

            try
            {
                processes = Process.GetProcesses(Environment.MachineName);

                foreach (Process currentProcess in processes)
                {
                    if (currentProcess.ProcessName.ToLower() == processName.ToLower())
                    {
                        if (currentProcess.Id != Process.GetCurrentProcess().Id)
                        {
                            currentProcess.Kill();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Sets MaxWorkingSet to 1024000 bytes on every process named processName; the first
        /// failure ends the loop and is logged.
        /// </summary>
        private void SetMemoryInstance(String processName)
        {
            Process[] processes;

            try
            {
                processes = Process.GetProcesses(Environment.MachineName);

                foreach (Process currentProcess in processes)
                {
                    if (currentProcess.ProcessName.ToLower() == processName.ToLower())
                    {
                        currentProcess.MaxWorkingSet = new IntPtr(1024000);
                    }
                }
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Pausing only stops new ticks; forwarders that are already running keep running.
        /// </summary>
        protected override void OnPause()
        {
            timer.Enabled = false;
        }

        protected override void OnContinue()
        {
            timer.Enabled = true;
        }

        /// <summary>
        /// The first tick after a start launches forwarding for the licensed active targets and
        /// sets mIsStarted; later ticks only reapply the memory limit in in-process mode.
        /// </summary>
        protected void OnTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            TargetSection targets;

            TargetEntry target;
            IEnumerator targetEnum;
            Forward forwarder;
            SSLForward sslForward;
      
            int iLic, iValue;
            WCFClient wcfClient;
            Thread tProxyThread;
            try
            {
                // An exception in this pass skips timer.Start at the end, leaving the timer
                // stopped and mIsStarted unchanged until OnContinue or OnStart enables the timer
                // again.
                timer.Stop();

                if (mIsStarted == false)
                {
                    // Ends any worker processes left from an earlier run before new ones are
                    // launched.
                    KillRunningInstance("ZENRETIX.Conciliator.ClientProcess");
                    mMacList = new Hashtable();
                    mWCFClients = new Hashtable();

                

                    // iValue counts active targets starting from -1, and a target starts while
                    // iValue <= iLic; with TargetLic 2, targets seen at -1, 0, 1 and 2 start and
                    // the fifth, at 3, is skipped, so TargetLic N lets N + 2 targets start.
                    iLic = Convert.ToInt32(ConfigurationManager.AppSettings["TargetLic"].ToString());
                    iValue = -1;

                    targets = (TargetSection)ConfigurationManager.GetSection("TargetSection");
                    targetEnum = targets.TargetEntries.GetEnumerator();

                    while (targetEnum.MoveNext())
                    {
                        target = (TargetEntry)targetEnum.Current;
                        // Inactive targets neither start nor count toward TargetLic.
                        if (target.Active == true)
                        {
                            if (iValue <= iLic)
                            {
                                if (mStartMode != "process")
                                {
                                    if (mWCFClients.ContainsKey(target.HostID))
                                    {
                                        wcfClient = (WCFClient)mWCFClients[target.HostID];
                                    }
                                    else
                                    {
                                        wcfClient = new WCFClient();
                                        wcfClient.TargetEntry = target;
                                        // StartHost runs once per HostID, when its client is first
                                        // created.
                                        wcfClient.StartHost();

                                        mWCFClients.Add(target.HostID, wcfClient);
                                    }

                                    // A target that fails IsAuth gets no forwarder but still
                                    // counts toward the licence limit, because iValue is increased
                                    // below either way.
                                    if (wcfClient.IsAuth(target))
                                    {
                                        forwarder = new Forward(target, mMacList, wcfClient);

                                        ForwardList.Add(forwarder);
                                        // Each Forward runs Start on its own new thread, so this
                                        // pass does not wait for it.
                                        tProxyThread = new Thread(new ThreadStart(forwarder.Start));
                                        tProxyThread.Start();

                                        if (target.TargetSSL)
                                        {
                                            // The SSL forwarder gets the same shared table but no
                                            // WCFClient.
                                            sslForward = new SSLForward(target, mMacList);

                                            SSLForwardList.Add(sslForward);

                                            tProxyThread = new Thread(new ThreadStart(sslForward.Start));
                                            tProxyThread.Start();
                                        }
                                    }
                                }
                                else
                                {
                                    Process clientProcess = new Process();
                                    // Arguments are positional and joined with single spaces
                                    // without quoting, so a space inside any value, such as
                                    // Description, splits it into extra arguments; TargetSSL is
                                    // written as True or False.
                                    string sCommand = target.Description + " ";
                                    sCommand = sCommand + target.SourceIP + " ";
                                    sCommand = sCommand + target.SourcePort.ToString() + " ";
                                    sCommand = sCommand + target.TargetIP + " ";
                                    sCommand = sCommand + target.TargetPort.ToString() + " ";
                                    sCommand = sCommand + target.TargetSSL.ToString() + " ";
                                    sCommand = sCommand + target.HostID + " ";
                                    sCommand = sCommand + target.SourceSSLPort;
                                    //Run the Conciliator
                                    clientProcess.StartInfo.Arguments = sCommand;
                                    clientProcess.StartInfo.FileName = System.IO.Path.Combine(Thread.GetDomain().BaseDirectory, "ZENRETIX.Conciliator.ClientProcess.exe"); // a "\" would move the worker's base folder up under Mono
                                    clientProcess.Start();
                                    // Waits one second after Start and then caps the worker's
                                    // working set at 1024000 bytes; if the worker has already
                                    // exited, the setter throws, and the outer catch logs it and
                                    // ends the pass before any later targets.
                                    Thread.Sleep(1000);
                                    clientProcess.MaxWorkingSet = new IntPtr(1024000);
                                }
                            }
                            iValue++;
                        }
                    }
                }
                else
                {
                    if (mStartMode != "process")
                    {
                        // In in-process mode, each later tick reapplies the limit to any processes
                        // named ClientProcess.
                        SetMemoryInstance("ZENRETIX.Conciliator.ClientProcess");
                    }
                }

                mIsStarted = true;

                timer.Start();
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        /// <summary>
        /// Disposes components only when called with disposing true and the container exists; the
        /// base disposal runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the ServiceName that ServiceBase uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Conciliator.Client";
        }
    }

    /// <summary>
    /// StartSession has no parameters so it can run as a ThreadStart; it never throws, since every
    /// exception is caught and logged.
    /// </summary>
    public class BroadcastObject
    {

        /// <summary>
        /// The proxy on which StartSession is called.
        /// </summary>
        private IWCFForwarder mProxy;
        /// <summary>
        /// Passed unchanged as the argument of StartSession.
        /// </summary>
        private String mClient;

        public IWCFForwarder Proxy
        {
            get
            {
                return mProxy;
            }
            set
            {
                mProxy = value;
            }
        }

        public String Client
        {
            get
            {
                return mClient;
            }
            set
            {
                mClient = value;
            }
        }

        /// <summary>
        /// Only stores both values; nothing is called until StartSession runs.
        /// </summary>
        public BroadcastObject(IWCFForwarder proxy, String client)
        {
            this.Proxy = proxy;
            this.Client = client;
        }

        public void StartSession()
        {
            try
            {
                // A TimeoutException and any other exception are logged the same way, and the call
                // is not retried.
                this.Proxy.StartSession(this.Client);
            }
            catch (System.TimeoutException ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }
    }
}
