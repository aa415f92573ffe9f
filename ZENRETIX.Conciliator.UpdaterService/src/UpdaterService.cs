/*
 * Runs a periodic update check as a Windows service. The constructor reads an interval in seconds
 * from app settings and builds a timer. OnStart ends other processes that share the service's
 * process name, then starts the timer. Each tick stops the timer, calls
 * UpdateLogic.StartUpdateCheck and restarts the timer. OnStop halts the timer, asks UpdateLogic to
 * stop and then waits. Init, the timer handler, OnStart, OnStop and both kill methods catch their
 * own exceptions and write them to the shared error log.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;

namespace ZENRETIX.Conciliator.UpdaterService
{
    public class UpdaterService : ServiceBase
    {
        /// <summary>
        /// Key of the appSettings entry that holds the timer interval in whole seconds.
        /// </summary>
        private const string cCONFIG_SERVICEINTERVAL = "ServiceInterval";

        /// <summary>
        /// Shared by Init, OnTimer, OnStart and OnStop; it stays null if Init throws before
        /// assigning it.
        /// </summary>
        protected System.Timers.Timer timer;

        private UpdateLogic mUpdateLogic;

        public UpdateLogic UpdateLogic
        {
            get
            {
                // Created lazily on first access, so UpdateLogic is only built when a tick or a
                // stop needs it; the setter lets a caller supply another instance beforehand.
                if (mUpdateLogic == null)
                {
                    mUpdateLogic = new UpdateLogic();
                }
                return mUpdateLogic;
            }
            set { mUpdateLogic = value; }
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Creates an instance of the Conciliator Updater Service class
        /// </summary>
        public UpdaterService()
        {
            // InitializeComponent runs first so ServiceName is set, then Init builds the timer.
            InitializeComponent();

            this.Init();
        }

        /// <summary>
        /// Starts the update logic process
        /// </summary>
        public void Init()
        {
            // The setting is read as a string and converted, so a value of 60 gives 60 * 1000 =
            // 60000 ms between ticks. A missing entry makes the ToString call on null throw, and
            // non-numeric text makes Convert.ToInt32 throw. A value of zero or less is rejected by
            // the Timer.Interval setter. Each of these is logged, and the timer is left
            // unassigned. Setting Enabled to true starts the timer here, before OnStart runs.
            try
            {
                // Get the service interval from the config file
                int serviceInterval = Convert.ToInt32(ConfigurationManager.AppSettings[cCONFIG_SERVICEINTERVAL].ToString());
                timer = new System.Timers.Timer();
                timer.Interval = serviceInterval * 1000;
                // Elapsed is raised on a thread pool thread, so OnTimer runs away from the
                // service's main thread.
                timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
                timer.Enabled = true;
            }
            catch(Exception ex)
            {
                // The message holds the module file name, the declaring class and the method name,
                // all found through reflection at run time, followed by the exception text.
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        /// <summary>
        /// Occurs when the service timer ticks
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected void OnTimer(object source, ElapsedEventArgs e)
        {
            // The timer is stopped before the check, so the interval only starts again once
            // StartUpdateCheck returns; checks are therefore spaced by the full interval plus the
            // time each check takes. The finally block restarts the timer even when the check
            // throws, which keeps the schedule running after a failed check.
            try
            {
                // Stop the timer and start an update check
                timer.Stop();
                this.UpdateLogic.StartUpdateCheck();
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            finally
            {
                // Restart the timer
                timer.Start();
            }
        }

        /// <summary>
        /// Override the ServiceBase (System.ServiceProcess) OnStart event
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Matches against Process.ProcessName, which leaves out the .exe extension, and
                // ends any other copies before the timer starts.
                KillOtherRunningInstance("ZENRETIX.Conciliator.UpdaterService");
                timer.Start();
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        /// <summary>
        /// Override the ServiceBase (System.ServiceProcess) OnStop event
        /// </summary>
        protected override void OnStop()
        {
            // The timer is stopped before StopUpdateCheck so that no new tick can begin a check
            // during shutdown; the fixed 5000 ms sleep then gives a running check time to end
            // before OnStop returns.
            try
            {
                // Stop the internal timer
                timer.Stop();

                // Call the conciliator update logic function to stop the update check
                this.UpdateLogic.StopUpdateCheck();

                // Give the update check a few seconds to shut down
                System.Threading.Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }

        }

        #region "Process Kill Methods"

        /// <summary>
        /// Ends every local process whose name matches without regard to case, the current process
        /// included. The try block wraps the whole loop, so the first Kill that throws, for example
        /// on denied access or on a process that has already exited, leaves the remaining processes
        /// unchecked.
        /// </summary>
        private void KillRunningInstance(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcesses(Environment.MachineName);
                foreach (Process item in processes)
                {
                    if (item.ProcessName.ToLower() == processName.ToLower())
                    {
                        item.Kill();
                    }                        
                }
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        /// <summary>
        /// Uses the same scan as KillRunningInstance but skips the process whose Id equals the
        /// current one, so only other copies are ended. Both names are lowered before comparing,
        /// which makes the match case-insensitive.
        /// </summary>
        private void KillOtherRunningInstance(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcesses(Environment.MachineName);
                foreach (Process item in processes)
                {
                    if (item.ProcessName.ToLower() == processName.ToLower())
                    {
                        if (item.Id != Process.GetCurrentProcess().Id)
                        {
                            item.Kill();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, while the base Dispose
            // always runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Conciliator.Updater";
        }

        #endregion
    }
}
