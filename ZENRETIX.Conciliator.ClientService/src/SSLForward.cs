/*
 * Runs one forwarding listener on the loopback address at a port taken from the target entry, and
 * hands the actual work to an SSLWorking instance. Start builds the endpoint and calls
 * StartListener. StartListener creates the worker, asks it to listen, waits five seconds and keeps
 * it only if it then reports running; if that fails, Start waits 30 seconds and tries once more.
 * The shared field mWorking carries state between calls: null means there is no live listener, so
 * IsRunning reports false and Stop treats the listener as already stopped. Errors are logged
 * rather than thrown, except in the constructor.
 */
using System;
using System.Linq;
using System.Net;
using System.Configuration;
using System.Reflection;
using System.Threading;
using System.Collections;

using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.ClientService
{
    public class SSLForward
    {
        /// <summary>
        /// Supplies SourceSSLPort for the endpoint and is passed on unchanged to each new worker.
        /// </summary>
        private TargetEntry mTargetEntry;
        /// <summary>
        /// The current worker, or null when none is live; StartListener, IsRunning and Stop all
        /// read or clear it.
        /// </summary>
        private SSLWorking mWorking;
        /// <summary>
        /// Set by Start before each StartListener call, so StartListener depends on Start having
        /// run first.
        /// </summary>
        private IPEndPoint mSrc;
        /// <summary>
        /// Info messages are written only when this is 2; error messages are written whatever its
        /// value.
        /// </summary>
        private int mLogMode;
        /// <summary>
        /// Not read here; it is only forwarded to each SSLWorking.
        /// </summary>
        private Hashtable mMacList;

        public SSLForward(TargetEntry targetEntry, Hashtable macList)
        {
            // A missing LogMode key or non-numeric text makes this throw, and it is not caught
            // here, so construction fails at the caller.
            mLogMode = Int32.Parse(ConfigurationManager.AppSettings["LogMode"].ToString());
            mTargetEntry = targetEntry;
            mMacList = macList;
        }

        private void StartListener()
        {
            string errMsg;

            try
            {
                mWorking = new SSLWorking(mSrc, mLogMode, mMacList, mTargetEntry);
                // A false return is only logged here and mWorking is kept; the worker is discarded
                // only if the running check below also fails.
                if (mWorking != null && !mWorking.Listen())
                {
                    errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                           MethodInfo.GetCurrentMethod().Name,
                                           "listener not listening");
                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
                }
                // Gives the worker five seconds to come up before its state is checked, which
                // makes every StartListener call block for at least that long unless the
                // constructor throws first.
                Thread.Sleep(5 * 1000);
                if (mWorking != null && !mWorking.IsRunning())
                {
                    errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                           MethodInfo.GetCurrentMethod().Name,
                                           "listener not running");
                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
                    // Clearing the field is how Start learns that this attempt failed.
                    mWorking = null;
                }
            }
            catch (System.Exception ex)
            {
                errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                       MethodInfo.GetCurrentMethod().Name,
                                       ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
                // An exception from the constructor or from Listen also counts as failure for
                // Start's retry check.
                mWorking = null;
            }
        }
        
        /// <summary>
        /// Returns true only when a worker exists and reports itself running; an exception from
        /// that check is logged and yields false.
        /// </summary>
        public bool IsRunning()
        {
            bool ret = false;

            try
            {
                if (mWorking != null && mWorking.IsRunning())
                {
                    ret = true;
                }
            }
            catch (System.Exception ex)
            {
                var errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                           MethodInfo.GetCurrentMethod().Name,
                                           ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }

            return ret;
        }

        /// <summary>
        /// Blocks the calling thread. With two failed attempts this is roughly 5 + 30 + 5 = 40
        /// seconds before it returns.
        /// </summary>
        public void Start()
        {
            string infoMsg, errMsg;

            try
            {
                // IPEndPoint rejects ports outside 0 to 65535 with an exception, which the general
                // catch below logs, and no listener is started.
                mSrc = new IPEndPoint(IPAddress.Loopback, mTargetEntry.SourceSSLPort);
                if (mLogMode == 2)
                {
                    infoMsg = String.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                            Assembly.GetExecutingAssembly().ManifestModule.Name,
                                            MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                            MethodInfo.GetCurrentMethod().Name,
                                            "source address " + mSrc.ToString());
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, infoMsg);
                }

                StartListener();
                // Null here means StartListener failed. Only one retry follows, so a second
                // failure leaves the forwarder stopped until Start is called again.
                if (mWorking == null)
                {
                    if (mLogMode == 2)
                    {
                        infoMsg = String.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                MethodInfo.GetCurrentMethod().Name,
                                                "restarting in 30 sec.");
                        Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, infoMsg);
                    }
                    // The 30-second pause gives whatever blocked the first attempt time to clear
                    // before the second one.
                    Thread.Sleep(new TimeSpan(0, 0, 30));
                    StartListener();
                }
            }
            catch (FormatException fex)
            {
                errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                       MethodInfo.GetCurrentMethod().Name,
                                       fex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
            catch (System.Exception ex)
            {
                errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                       MethodInfo.GetCurrentMethod().Name,
                                       ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }

        /// <summary>
        /// Stops and releases the worker if there is one. Calling it again, or before Start, only
        /// logs an info message.
        /// </summary>
        public void Stop()
        {
            string infoMsg, errMsg;

            try
            {
                if (mWorking != null)
                {
                    mWorking.Stop();
                    // If mWorking.Stop throws, this line is skipped and the field still holds the
                    // worker, so IsRunning keeps asking that worker.
                    mWorking = null;
                    if (mLogMode == 2)
                    {
                        infoMsg = String.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                MethodInfo.GetCurrentMethod().Name,
                                                "listener stopped");
                        Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, infoMsg);
                    }
                }
                else
                {
                    if (mLogMode == 2)
                    {
                        infoMsg = String.Format("Infos from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                MethodInfo.GetCurrentMethod().Name,
                                                "listener already stopped?");
                        Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, infoMsg);
                    }
                }
            }
            catch
            {
                // The exception is not captured, so the log holds only this fixed text and not the
                // cause.
                errMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                       MethodInfo.GetCurrentMethod().Name,
                                       "error stopping service");
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }
    }
}
