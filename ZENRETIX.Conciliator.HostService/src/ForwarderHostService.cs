using System;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.HostService
{
    /// <summary>
    /// The service "Conciliator.Host": ServiceInterval seconds after the start it starts the WCF host (or
    /// the broker client) and the forwarder; stopping stops both.
    /// </summary>
    public class ForwarderHostService : ServiceBase
    {
        private System.Timers.Timer timer;
        private WCFHost mWCFHost;

        public ForwarderHostService()
        {
            this.ServiceName = "Conciliator.Host";
            try
            {
                this.timer = new System.Timers.Timer(Convert.ToInt32(ConfigurationManager.AppSettings["ServiceInterval"].ToString()) * 1000);
                this.timer.AutoReset = false;
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        protected override void OnStart(string[] args)
        {
            timer.Enabled = true;
        }

        protected void OnTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            mWCFHost = new WCFHost();
            mWCFHost.StartHosts();
        }

        protected override void OnStop()
        {
            try
            {
                timer.Enabled = false;
                if (mWCFHost != null)
                {
                    if (mWCFHost.WCFForwarder != null)
                        ((WCFForwarder)mWCFHost.WCFForwarder).StopForwarder();
                    mWCFHost.StopHosts();
                }
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private static void LogError(MethodBase method, Exception ex)
        {
            string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                Assembly.GetExecutingAssembly().ManifestModule.Name, method.DeclaringType.Name, method.Name, ex.Message);
            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
        }
    }
}
