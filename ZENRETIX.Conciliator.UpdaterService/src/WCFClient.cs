/*
 * Connects this service to a remote updater endpoint over WCF, secured with client and service
 * X.509 certificates chosen by thumbprint from app settings, and rebuilds the connection after a
 * fault. StartHost reads configuration, prepares a keep-alive timer, builds the channel through
 * InitProxy and then logs on with the host name, local IP and Windows identity. InitProxy creates
 * the channel, subscribes to its Faulted event and opens a session on a separate thread.
 * ChannelFaulted calls InitProxy again, guarded by mConnected so that only a fully set-up channel
 * triggers a rebuild. The configuration readers wrap failures with the method name and rethrow;
 * StartHost and ChannelFaulted are where they end up logged.
 */
using System;
using System.Linq;
using ZENRETIX.Conciliator.Shared;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Configuration;
using System.Reflection;
using System.Threading;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using ZENRETIX.Conciliator.UtilityLayer;
using System.Net;
using System.Timers;
using System.Security.Principal;

namespace ZENRETIX.Conciliator.UpdaterService
{
    public class WCFClient
    {
        /// <summary>
        /// Holds the current channel. InitProxy replaces it on every rebuild, so WCFUpdater can
        /// return a different object after a fault. It is null from the reset at the start of
        /// InitProxy until CreateChannel succeeds.
        /// </summary>
        private IWCFUpdater mProxy;
        public IWCFUpdater WCFUpdater
        {
            get { return mProxy; }
        }

        private string mClient;
        public string Client
        {
            get { return mClient; }
            set { mClient = value; }
        }

        /// <summary>
        /// Created in StartHost. Its Elapsed handler is attached and it is started only when
        /// KeepAliveInterval is non-zero.
        /// </summary>
        System.Timers.Timer mTimer;
        public System.Timers.Timer KeepAliveTimer
        {
            get { return mTimer; }
        }
        
        /// <summary>
        /// Set false at the start of InitProxy and true as its last step. ChannelFaulted therefore
        /// acts only on a channel that finished setup, and a fault raised mid-rebuild cannot start
        /// another rebuild.
        /// </summary>
        private bool mConnected;

        public WCFClient()
        { 
        
        }
        /// <summary>
        /// Must run before WCFUpdater is used. Every exception inside is logged rather than thrown,
        /// so the caller cannot tell from the call whether the connection or the logon succeeded.
        /// </summary>
        public void StartHost()
        {
            int interval = 0;
            try
            {
                Client = GetClient();
                mTimer = new System.Timers.Timer();
                // KeepAliveInterval is in seconds; for example, 30 becomes an Interval of 30000 ms
                // below. If reading it throws, interval stays 0 and the finally block leaves the
                // timer stopped.
                interval = GetKeepAliveInterval();
                if (interval != 0)
                {
                    mTimer.Elapsed += new ElapsedEventHandler(KeepAliveCheck);
                    mTimer.Interval = interval * 1000;
                }
                else
                    mTimer.Enabled = false;
                
                // If this throws, the logon below is skipped, but the timer is still started in
                // finally when interval is non-zero.
                InitProxy();

                // Get WindowsIdentity
                //---------------------
                string hostname = Dns.GetHostName();
                string ipAddress = getLocalIP();
                string identity = "";
                if (WindowsIdentity.GetCurrent() != null)
                    identity = WindowsIdentity.GetCurrent().Name.ToString();
                
                // Logs on with the bare ClientID, as UpdateLogic does; Client ("place;id") names the session.
                WCFUpdater.LogonDMZUpdater(ConfigurationManager.AppSettings["ClientID"].ToString(), ipAddress, hostname, identity);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            finally
            {
                // This runs after both success and failure, so a configured keep-alive timer ticks
                // even when the first connection attempt failed.
                if (interval != 0)
                    mTimer.Start();
            }
        }

        private string getLocalIP()
        {
            string localip = "";
            try
            {
                string hostName = Dns.GetHostName(); // Retrive the Name of HOST
                IPHostEntry ipHostEntry = Dns.GetHostEntry(hostName);
                foreach (IPAddress ip in ipHostEntry.AddressList)
                {
                    if (ip.ToString() != "127.0.0.1" && ip.ToString().Substring(0, 3) != "169")
                        localip = ip.ToString();
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }
            return localip;

        }
        /// <summary>
        /// Rebuilds the connection by calling InitProxy again when the channel faults. Anything
        /// InitProxy throws is logged here, and mConnected then stays false, so later Faulted
        /// events are ignored until InitProxy next completes.
        /// </summary>
        private void ChannelFaulted(object sender, EventArgs args)
        {
            try
            {
                if (sender is IContextChannel)
                {
                    if (mConnected)
                    {
                        string sessid = ((IContextChannel)sender).SessionId;
                        // The faulted channel is not closed here. The new channel gets its own
                        // Faulted subscription inside InitProxy.
                        InitProxy();
                        string info = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                                    MethodInfo.GetCurrentMethod().Name,
                                                                    "Conntection to DMZ restarted");
                        Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, info);
                    } 
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        /// <summary>
        /// Order matters: state is reset, the endpoint and binding are chosen, credentials are set,
        /// the channel is created and subscribed, IsAlive is read, a session is started, and only
        /// then is mConnected set. Any failure is wrapped and rethrown, leaving mConnected false.
        /// </summary>
        private void InitProxy()
        {
            try
            {
                mConnected = false;
                mProxy = null;

                string host = GetWCFHost();
                string certDmzThumb = GetCertDMZThumb();
                // The DMZ certificate is the identity expected of the service endpoint; it is
                // separate from the client certificate loaded below.
                X509Certificate2 certDmz = SecurityHelper.GetCert(certDmzThumb);
                EndpointIdentity identity = EndpointIdentity.CreateX509CertificateIdentity(certDmz);
                EndpointAddress endpoint;
                Binding bind;

                if (!GetProxyMode())
                {
                    endpoint = new EndpointAddress(new Uri("net.tcp://" + host + "/WCFHostUpdater"), identity);
                    bind = SharedInfos.CreateBinding();
                }
                else
                {
                    int index = host.IndexOf(":");
                    host = host.Substring(0, index);
                    host = host + ":80";
                    endpoint = new EndpointAddress(new Uri("http://" + host + "/WCFHostUpdater"), identity);
                    bind = SharedInfos.CreateWSBinding();
                }
                
                ChannelFactory<IWCFUpdater> channelFactory = new ChannelFactory<IWCFUpdater>(bind, endpoint);
                // Configure authenticate server for Certificate
                string certThumb = GetCertThumb();
                X509Certificate2 cert = SecurityHelper.GetCert(certThumb);
                channelFactory.Credentials.ClientCertificate.Certificate = cert;
                // PeerTrust accepts the service certificate only if it is present in the
                // TrustedPeople store, which is the current user's store by default.
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerTrust;
                
                // The Faulted subscription is made right after creation, so any later fault of
                // this channel reaches ChannelFaulted.
                mProxy = channelFactory.CreateChannel();
                ((IContextChannel)mProxy).Faulted += new EventHandler(ChannelFaulted);

                // The value is not used. Reading it goes through the proxy, and an exception here
                // skips StartSession and leaves mConnected false.
                bool alive = mProxy.IsAlive;

                // Returns after about two seconds, whether or not the remote session call has
                // finished.
                StartSession(Client);

                mConnected = true;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }
        }
        /// <summary>
        /// Reads UseHttpforProxy. Boolean.Parse accepts true or false in any letter case; any other
        /// text, or a missing key, ends in a wrapped exception.
        /// </summary>
        private bool GetProxyMode()
        {
            try
            {
                string val = ConfigurationManager.AppSettings["UseHttpforProxy"].ToString();

                return Boolean.Parse(val);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }
 
        
        }
        /// <summary>
        /// CertThumb names the client certificate presented to the service. A missing key throws on
        /// ToString, and that exception is wrapped with this method's name.
        /// </summary>
        private string GetCertThumb()
        {
            string certThumb = "";
            try
            {
                certThumb = ConfigurationManager.AppSettings["CertThumb"].ToString();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }

            return certThumb;
        }
        /// <summary>
        /// CertDMZThumb names the certificate expected from the service; failures are handled as in
        /// GetCertThumb.
        /// </summary>
        private string GetCertDMZThumb()
        {
            string certThumb = "";
            try
            {
                certThumb = ConfigurationManager.AppSettings["CertDMZThumb"].ToString();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }

            return certThumb;

        
        }
        /// <summary>
        /// On each tick this only stops and restarts the timer. The restart sits in finally, so the
        /// timer keeps running even if Stop throws.
        /// </summary>
        private void KeepAliveCheck(Object sender, ElapsedEventArgs args)
        {
            try
            {
                mTimer.Stop();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            finally
            {
                mTimer.Start();
            }
            
        }
        /// <summary>
        /// The value is expected as host:port, since the http branch of InitProxy cuts it at the
        /// colon.
        /// </summary>
        private string GetWCFHost()
        {
            try
            {
                return ConfigurationManager.AppSettings["WCFHost"].ToString();

            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
                
            }
        }
        /// <summary>
        /// Convert.ToInt32 throws for non-numeric text. StartHost catches the wrapped exception and
        /// leaves interval at 0.
        /// </summary>
        private int GetKeepAliveInterval()
        {
            try
            {
                string interval = ConfigurationManager.AppSettings["KeepAliveInterval"].ToString();

                return Convert.ToInt32(interval);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }
        }
        /// <summary>
        /// Builds the session name as place;id; for example, ClientPlace P1 and ClientID 42 give
        /// P1;42. If either key is missing, the method throws and the exception is wrapped.
        /// </summary>
        private string GetClient()
        {
            try
            {
                string ClientID = ConfigurationManager.AppSettings["ClientID"].ToString();
                string ClientPlace = ConfigurationManager.AppSettings["ClientPlace"].ToString();
                
                return ClientPlace + ";" + ClientID;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Closes the channel of the proxy. The timer is not stopped here.
        /// </summary>
        public void StopHost()
        {
            try
            {
                // Close on a faulted channel throws; that exception is logged and not rethrown.
                if (mProxy != null)
                    ((ICommunicationObject)mProxy).Close();
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        /// <summary>
        /// Runs BroadcastObject.StartSession on a new foreground thread and sleeps 2000 ms without
        /// joining it. InitProxy therefore marks the connection up after that pause even if the
        /// remote call is still running or has failed. Errors of the remote call are logged on that
        /// thread, so this catch sees only failures to create or start the thread.
        /// </summary>
        private void StartSession(string client)
        {
            try
            {
                BroadcastObject bo = new BroadcastObject(mProxy, client);

                Thread t = new Thread(new ThreadStart(bo.StartSession));
                t.Start();

                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                        MethodInfo.GetCurrentMethod().Name,
                                                        ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
    }
}
