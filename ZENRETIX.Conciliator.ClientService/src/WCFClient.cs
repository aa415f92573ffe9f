/*
 * Keeps a duplex WCF channel open to a forwarding service, signs on to it with certificates, and
 * hands the service's socket callbacks to TwoSockets objects registered by GUID. StartHost reads
 * the settings, builds the keep-alive timer and calls InitProxy. InitProxy picks the endpoint,
 * loads both certificates, opens the channel, starts a session and logs on for the current
 * TargetEntry. Every reconnect, whether from a channel fault, a timer tick or IsAuth, runs through
 * InitProxy, which locks the instance, so two rebuilds never overlap; each one replaces mProxy and
 * empties the socket table. The service can also fetch or push encrypted config files and start a
 * restart script through the callbacks.
 */
using System;
using System.Timers;
using System.Reflection;
using System.Threading;
using System.ServiceModel;
using System.Xml;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Configuration;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;
using Timer = System.Timers.Timer;

namespace ZENRETIX.Conciliator.ClientService
{
	/// <summary>
	/// UseSynchronizationContext=false lets callbacks run on WCF threads rather than a captured
	/// context. Reentrant lets callbacks arrive while this client is itself waiting on an outgoing
	/// call.
	/// </summary>
	[CallbackBehavior(IncludeExceptionDetailInFaults=true, UseSynchronizationContext=false, ValidateMustUnderstand=true, ConcurrencyMode=ConcurrencyMode.Reentrant)]
	public class WCFClient : IWCFForwarderCallback
	{
		/// <summary>
		/// Target this connection serves; InitProxy reads its HostID, TargetIP and TargetPort for
		/// the logon and its source address and port for the log lines, so it must be set before
		/// StartHost.
		/// </summary>
		private TargetEntry mTargetEntry;

		private IWCFForwarder mProxy = null;
		/// <summary>
		/// InitProxy sets this to null; otherwise it is only set through the TwoSockets property.
		/// </summary>
		private TwoSockets mTwoSockets = null;
		/// <summary>
		/// Maps a socket GUID to its TwoSockets; InitProxy replaces it with an empty table on every
		/// connect, so registrations made before a reconnect are lost.
		/// </summary>
		private Hashtable mSocketList = null;
		/// <summary>
		/// Session identity built by GetClient as "guid;place;id" and passed to StartSession.
		/// </summary>
		private string mClient;
		private Timer mTimer;
		private string mPublicIP;

		/// <summary>
		/// From the LogMode setting; above 0 adds info logging on connect, 0 disables reconnects in
		/// ChannelFaulted, and 2 allows them there even before a successful logon.
		/// </summary>
		private int mLogMode;

		/// <summary>
		/// True only after LogonDMZClient succeeded; ChannelFaulted uses it to decide whether a
		/// fault deserves a reconnect.
		/// </summary>
		private bool mConnected;
		private bool mIsAuthenticated;

		public IWCFForwarder WCFForwarder
		{
			get
			{
				return mProxy;
			}
		}

		public int LogMode
		{
			get
			{
				return mLogMode;
			}
			set
			{
				mLogMode = value;
			}
		}

		public TargetEntry TargetEntry
		{
			get
			{
				return mTargetEntry;
			}
			set
			{
				mTargetEntry = value;
			}
		}

		public TwoSockets TwoSockets
		{
			get
			{
				return mTwoSockets;
			}
			set
			{
				mTwoSockets = value;
			}
		}

		public Timer KeepAliveTimer
		{
			get
			{
				return mTimer;
			}
		}

		public string Client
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

		public WCFClient()
		{
		}

		/// <summary>
		/// Any settings failure before InitProxy, such as a missing key or a non-numeric interval,
		/// lands in the catch below, so neither a connection nor a timer is started; mTimer may
		/// even stay null if GetClient throws.
		/// </summary>
		public  void StartHost()
		{
			int keepAliveInterval = 0;

			try
			{
				// A new GUID each call, so every start of the host gets a fresh session identity.
				Client = GetClient();

				mTimer = new Timer();
				keepAliveInterval = GetKeepAliveInterval();


				mLogMode = GetLogMode();

				// init keepalive check
				if (keepAliveInterval != 0)
				{
					// The interval is in seconds: a setting of 30 gives a 30000 ms tick. With 0 no
					// handler is attached and the timer is never started, so a failed first
					// connect is not retried.
					mTimer.Elapsed +=new ElapsedEventHandler(KeepAliveCheck);
					mTimer.Interval = keepAliveInterval * 1000;
				}
				else
				{
					mTimer.Enabled = false;
				}

				// The timer starts only after the first connect attempt, so its first tick cannot
				// race the initial InitProxy.
				mIsAuthenticated = false;

				// Connect to DMZ server
				InitProxy();

				if (keepAliveInterval != 0)
				{
					mTimer.Start();
				}
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		/// <summary>
		/// Walks every address of this host and keeps the last one that is neither loopback nor
		/// starting with "169", so the result depends on the address list order; it returns "" when
		/// none qualifies. Each address must be at least three characters long for the Substring
		/// call.
		/// </summary>
		private string getLocalIP()
		{
			string str = "";
			try
			{
				// get local IP
				string strHostName = Dns.GetHostName();
				IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);

				foreach (IPAddress ipTemp in ipEntry.AddressList)
				{
					if (ipTemp.ToString() != "127.0.0.1" && ipTemp.ToString().Substring(0, 3) != "169")
					{
						str = ipTemp.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
			return str;
		}

		/// <summary>
		/// Synchronized locks the instance, which ChannelFaulted and KeepAliveCheck also lock.
		/// Because the lock is reentrant, those handlers can call this method while holding it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void InitProxy()
		{
			try
			{
				// All connection state is reset first, so if any step below throws, the client is
				// left looking disconnected and unauthenticated for the keep-alive and fault
				// handlers.
				mIsAuthenticated = false;
				mConnected = false;
				mProxy = null;
				mTwoSockets = null;
				mSocketList = new Hashtable();
				EndpointAddress endpointAddress;
				string WCFForwarderHost;

				// WCFForwarderBrokerModus must parse as a bool; its value picks
				// WCFForwarderBrokerHost or WCFForwarderHost, and both are expected as
				// "name:port".
				if (GetWCFForwarderBrokerModus())
				{
					WCFForwarderHost = GetWCFForwarderBrokerHost();
				}
				else
				{
					WCFForwarderHost = GetWCFForwarderHost();
				}

				// Get Cert
				string dmzCertThumb = GetCertDMZThumb();
				X509Certificate2 dmzcert;
				string startMode = GetStartMode();
				// Outside "Local" start mode the service certificate comes from
				// SecurityHelper.GetCert by thumbprint. In "Local" mode it comes from the shared
				// cache or from Certificates\<thumb>.cer under the base directory, and a file load
				// is cached for later reconnects.
				if (startMode != "Local")
				{
					dmzcert = SecurityHelper.GetCert(dmzCertThumb);
				}
				else
				{
					if (SharedClientInfos.Certificates.ContainsKey(dmzCertThumb))
					{
						dmzcert = (X509Certificate2) SharedClientInfos.Certificates[dmzCertThumb];
					}
					else
					{
						try
						{
							string CertPath = Thread.GetDomain().BaseDirectory + "Certificates\\";

							string certFile = CertPath + dmzCertThumb + ".cer";
							dmzcert = SecurityHelper.GetCertFile(certFile);
							SharedClientInfos.Certificates.Add(dmzCertThumb, dmzcert);
						}
						catch
						{
							string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Could not connect because the certificate could not be loaded!");
							throw new Exception(m);
						}
					}
				}

				// The endpoint identity is bound to the service certificate, so the channel
				// accepts only a service presenting that certificate.
				EndpointIdentity epi = EndpointIdentity.CreateX509CertificateIdentity(dmzcert);
				bool proxymode = GetProxyMode();
				System.ServiceModel.Channels.Binding bind = null;
				int colonIndex;

				if (proxymode == false)
				{
					endpointAddress = new EndpointAddress(new Uri("net.tcp://" + WCFForwarderHost + "/WCFForwarder"), epi);
					bind = SharedInfos.CreateBinding();
				}
				else
				{
					// HTTP mode keeps the host name and forces port 80: "name:9000" becomes
					// "name:80". The host must contain a colon; without one IndexOf gives -1,
					// Substring throws, and the attempt ends in the catch below.
					colonIndex = WCFForwarderHost.IndexOf(":");
					WCFForwarderHost = WCFForwarderHost.Substring(0, colonIndex);
					WCFForwarderHost += ":80";
					endpointAddress = new EndpointAddress(new Uri("http://" + WCFForwarderHost + "/WCFForwarder"), epi);
					bind = SharedInfos.CreateWSBinding();
				}

				// Passing this as the InstanceContext makes this object the target of the
				// service's callbacks (EndConnect, EndReceive, RequestClientConfig and the rest).
				DuplexChannelFactory<IWCFForwarder> myChannelFactory = new DuplexChannelFactory<IWCFForwarder>(new InstanceContext(this), bind, endpointAddress);
				
				// Get Cert
				string certThumb = GetCertThumb();
				X509Certificate2 cert = null;

				// The client certificate follows the same store-or-file rule. In "Local" mode an
				// uncached certificate is read from Certificates\<thumb>.pfx with a password asked
				// through a dialog, and an empty password stops the connect.
				if (startMode != "Local")
				{
					cert = SecurityHelper.GetCert(certThumb);
				}
				else
				{
					if (SharedClientInfos.Certificates.ContainsKey(certThumb))
					{
						cert = (X509Certificate2) SharedClientInfos.Certificates[certThumb];
					}
					else
					{
						string strPassword = AskCertPassword();

						if (strPassword != "")
						{
							try
							{
								string CertPath = Thread.GetDomain().BaseDirectory + "Certificates\\";
								string certFile = CertPath + certThumb + ".pfx";
								cert = SecurityHelper.GetCertFile(certFile, strPassword);
								SharedClientInfos.Certificates.Add(certThumb, cert);
							}
							catch
							{
								string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Could not connect because the certificate could not be loaded!");
								throw new Exception(m);
							}
						}
						else
						{
							string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Could not connect because of wrong certificate password!");
							throw new Exception(m);
						}
					}
				}

				myChannelFactory.Credentials.ClientCertificate.Certificate = cert;
				// PeerTrust accepts the service certificate only if it is in the TrustedPeople
				// store, not by chain validation.
				myChannelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerTrust;
				mProxy = myChannelFactory.CreateChannel();

				((IDuplexContextChannel)mProxy).Faulted += new EventHandler(ChannelFaulted);
				((IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);
				// The first call opens the channel; the short 30 second timeout makes an
				// unreachable service fail fast into the catch below.
				bool isAlive = mProxy.IsAlive;
				// finite: under Mono a call left unanswered (host gone, channel aborted at stop) waits this long
				((IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromMinutes(1);
				mPublicIP = mProxy.GetPublicIP();

				// Must come after the channel is open, since the session thread uses mProxy; it
				// returns only after a fixed two second wait.
				StartSession(Client);

				// Check clientID for Authentication in AD
				string clientID = ConfigurationManager.AppSettings["ClientID"].ToString();
				string hostName = System.Net.Dns.GetHostName();
				string localIP = getLocalIP();
				string domainUser = "";
				if (WindowsIdentity.GetCurrent() != null)
				{
					domainUser = WindowsIdentity.GetCurrent().Name.ToString();	
				}

				// Identity sent with both logon calls: the configured ClientID in lower case, the
				// address from getLocalIP, the machine name and the Windows account, or "" if
				// there is none.
				bool auth = mProxy.CheckAuthDMZClientForHost(clientID.ToLower(), localIP, hostName, domainUser, this.TargetEntry.HostID);

                if (mLogMode > 0)
                {
				    string str = "Proxy Connected Target " + this.TargetEntry.SourceIP + ":" + this.TargetEntry.SourcePort;
				    str = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, str);
				    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, str);
                }

				// Only this result decides the flags: on false the error is logged and mConnected
				// and mIsAuthenticated stay false, while the channel itself stays open.
				auth = mProxy.LogonDMZClient(clientID.ToLower(), localIP, hostName, domainUser, this.TargetEntry.HostID, this.TargetEntry.TargetIP, this.TargetEntry.TargetPort.ToString());
				if(!auth)
				{
					string m = "You don't have the corresponding authorisation for hostid: " + this.TargetEntry.HostID + " Target IP: " + this.TargetEntry.TargetIP + " Target Port: " + this.TargetEntry.TargetPort.ToString() + "!";
					m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, m);
					Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
				}
				else
				{
					mIsAuthenticated = true;
					mConnected = true;
				}

				if (this.TargetEntry.TargetIP == "127.0.0.1" && this.TargetEntry.TargetPort == 1)
				{
					mIsAuthenticated = true;
				}

			}
			catch (Exception ex)
			{
				// the keep-alive timer tries again
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		// The WPF dialog in a method of its own, so InitProxy compiles where WPF is missing (Mono).
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string AskCertPassword()
		{
			// Password is cleared before the dialog is shown, so a dialog closed without input
			// yields "", which InitProxy treats as a wrong password.
			Step2 step2 = new Step2();
			step2.Password = "";
			step2.ShowDialog();
			return step2.Password;
		}

		/// <summary>
		/// Logs on for another target over the existing channel with the same identity fields as
		/// InitProxy. It returns the service's answer, and a failed answer leaves the flags
		/// untouched. If the call throws (for example mProxy is null or broken), the channel is
		/// rebuilt and false is returned.
		/// </summary>
		public bool IsAuth(TargetEntry targetEntry)
		{
			bool auth = false;
			try
			{
				// Check clientID for Authentication in AD
				string clientID = ConfigurationManager.AppSettings["ClientID"].ToString();
				string hostName = System.Net.Dns.GetHostName();
				string localIP = getLocalIP();
				string domainUser = "";
				if (WindowsIdentity.GetCurrent() != null)
				{
					domainUser = WindowsIdentity.GetCurrent().Name.ToString();	
				}

				auth = mProxy.LogonDMZClient(clientID.ToLower(), localIP, hostName, domainUser, targetEntry.HostID, targetEntry.TargetIP, targetEntry.TargetPort.ToString());
				if(!auth)
				{
					string m = "You don't have the corresponding authorisation for hostid: " + targetEntry.HostID + " Target IP: " + targetEntry.TargetIP + " Target Port: " + targetEntry.TargetPort.ToString() + "!";
					m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, m);
					Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
				}
				else
				{
					mIsAuthenticated = true;
					mConnected = true;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				InitProxy();
			}

			return auth;
		}

		/// <summary>
		/// A missing key makes ToString throw on null; the exception is rethrown with the location
		/// prefixed, which ends InitProxy or GetClientConfig in their catch blocks.
		/// </summary>
		private string GetCertThumb()
		{
			string return_string = "";

			try
			{
				return_string = ConfigurationManager.AppSettings["CertThumb"].ToString();
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}

			return return_string;
		}

		/// <summary>
		/// Thumbprint of the service certificate, used both for the endpoint identity and as the
		/// cache and file name key.
		/// </summary>
		private string GetCertDMZThumb()
		{
			string return_string = "";

			try
			{
				return_string = ConfigurationManager.AppSettings["CertDMZThumb"].ToString();
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}

			return return_string;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void ChannelFaulted(object sender, EventArgs args)
		{
			try
			{
				// Only channel faults count; InitProxy registers this handler on each new channel,
				// so an old channel faulting later is filtered out by the state check below.
				if (sender is IDuplexContextChannel)
				{
					// only re-connect if last connection is ok and no other thread has renewed it meanwhile
					if((mLogMode == 2 || mConnected) && (mProxy == null || ((ICommunicationObject)mProxy).State != CommunicationState.Opened))
					{
						// Reconnect against Proxy
						if(mLogMode != 0)
						{
							// mIsAuthenticated is cleared before the rebuild so that, if InitProxy
							// fails, KeepAliveCheck still probes and retries on its next tick.
							string id = ((IDuplexContextChannel)sender).SessionId;
							mIsAuthenticated = false;
							// Reconnect
							InitProxy();

							string m = "Conntection to DMZ restarted Target " + this.TargetEntry.SourceIP + ":" + this.TargetEntry.SourcePort;

							m = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, m);
							Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
						}
					}
				}
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		void KeepAliveCheck(object sender, ElapsedEventArgs args)
		{
			try
			{
				bool isAlive;
				int i;
				// The timer is stopped for the whole check so that a reconnect, which can take
				// longer than the interval, does not queue further ticks behind the instance lock.
				mTimer.Stop();
				// also with no proxy (its channel failed to open): the catch below builds it again
				{
					try
					{
						((IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);
						// Mono raises no Faulted when the host goes away, so there the check runs every time
						if(mIsAuthenticated && Type.GetType("Mono.Runtime") == null)
						{
							//don't need to check is alive because it is done through the normal traffic
						}
						else
						{
							// Up to two probes with a 500 ms pause after each failure, followed by
							// one more probe whose result counts. If that last probe throws, the
							// catch below reconnects.
							for (i = 1; i <= 2; i++)
							{
								try
								{
									isAlive = mProxy.IsAlive;
									break;
								}
								catch
								{
									System.Threading.Thread.Sleep(500);
								}
							}

							isAlive = mProxy.IsAlive;

							// A service answering false counts as a lost session and is handled
							// like a failed call: the channel is rebuilt.
							if(!isAlive)
							{
								// Reconnect
								InitProxy();

								string m = "Conntection to DMZ restarted Target " + this.TargetEntry.SourceIP + ":" + this.TargetEntry.SourcePort;

								m = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, m);
								Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
							}
						}
					}
					catch
					{
						// Reconnect
						InitProxy();

						string m = "Conntection to DMZ restarted Target " + this.TargetEntry.SourceIP + ":" + this.TargetEntry.SourcePort;

						m = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, m);
						Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
					}
                             
				}
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
				// The finally block restarts the timer as well; starting a running
				// System.Timers.Timer again has no further effect.
				mTimer.Start();
			}
			finally
			{
				mTimer.Start(); // first: the next line throws on a channel that failed to open
				// Restores the one minute timeout for normal traffic after the 30 second probe
				// timeout, on whichever proxy InitProxy left behind.
				if (mProxy != null) ((IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromMinutes(1);
			}
		}

		private string GetWCFForwarderHost()
		{
			try
			{
				return ConfigurationManager.AppSettings["WCFForwarderHost"].ToString();
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		private string GetWCFForwarderID()
		{
			try
			{
				return ConfigurationManager.AppSettings["WCFForwarderID"].ToString();
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		private string GetWCFForwarderBrokerHost()
		{
			try
			{
				return ConfigurationManager.AppSettings["WCFForwarderBrokerHost"].ToString();
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		/// <summary>
		/// Unlike the other getters this one never throws: a missing or unreadable StartMode falls
		/// back to "Local", so certificates are then loaded from files.
		/// </summary>
		private string GetStartMode()
		{
			try
			{
				return ConfigurationManager.AppSettings["StartMode"].ToString();
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				return "Local";
			}
		}

		/// <summary>
		/// UseHttpforProxy must be "true" or "false" in any case; anything else makes bool.Parse
		/// throw, which ends the connect attempt.
		/// </summary>
		private bool GetProxyMode()
		{
			try
			{
				return bool.Parse(ConfigurationManager.AppSettings["UseHttpforProxy"].ToString());
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		private bool GetWCFForwarderBrokerModus()
		{
			try
			{
				return bool.Parse(ConfigurationManager.AppSettings["WCFForwarderBrokerModus"].ToString());
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		/// <summary>
		/// Seconds between keep-alive checks; 0 turns the checks off.
		/// </summary>
		private int GetKeepAliveInterval()
		{
			try
			{
				return Convert.ToInt32(ConfigurationManager.AppSettings["KeepAliveInterval"].ToString());
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}


		private int GetLogMode()
		{
			try
			{
				return Convert.ToInt32(ConfigurationManager.AppSettings["LogMode"].ToString());
			}
			catch(Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

		/// <summary>
		/// Example result: "3f2a…;Office;client7", with a new GUID first, then ClientPlace, then
		/// ClientID.
		/// </summary>
		private string GetClient()
		{
			string id;
			string clientID;
			string clientPlace;
			try
			{
				id = Guid.NewGuid().ToString();
				clientID = ConfigurationManager.AppSettings["ClientID"].ToString();
				clientPlace = ConfigurationManager.AppSettings["ClientPlace"].ToString();
				return id + ";" + clientPlace + ";" + clientID;
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(m, ex);
			}
		}

        /// <summary>
        /// Stopping the timer first keeps a later tick from building a new channel after this one
        /// is aborted. If StartHost failed before creating the timer, the Stop call throws and is
        /// only logged.
        /// </summary>
        public  void StopHost()
		{
			try
			{
				mTimer.Stop();
				if(mProxy != null)
					((IDuplexContextChannel)mProxy).Abort(); // Close waits a minute for the duplex session under Mono
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		private void StartSession(string client)
		{
			try
			{
				Thread t;
				// BroadcastObject.StartSession runs on its own thread with the current proxy. The
				// caller waits two seconds and then goes on to the logon whatever that thread is
				// doing.
				BroadcastObject bco = new BroadcastObject(mProxy, client);
				t = new Thread(new ThreadStart(bco.StartSession));
				t.Start();
				System.Threading.Thread.Sleep(2000);
			}
			catch (Exception ex)
			{
				
				// DO NOTHING!!!!
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
			}
		}

		/// <summary>
		/// Adds or replaces the entry for the GUID, so registering the same GUID twice keeps the
		/// newest socket. Before the first InitProxy the table is null and the call only logs an
		/// error.
		/// </summary>
		public void AddSocket(Guid socketGuid, TwoSockets socket)
		{

			try
			{
				if (mSocketList.ContainsKey(socketGuid))
				{
					mSocketList[socketGuid] = socket;
				}
				else
				{
					mSocketList.Add(socketGuid, socket);
				}

			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		public void EndConnect(Guid socketGuid)
		{
			// Mono runs callbacks on the channel's receive loop; the host call that follows here would wait there
			// for a reply that the loop can't read, so the work goes to the thread pool.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					// The lookup runs on the pool thread, so it sees the table as it is then; an
					// unknown GUID gives null and the resulting exception is only logged.
					TwoSockets tSocket = (TwoSockets)mSocketList[socketGuid];
					tSocket.cbConnect(socketGuid);
				}
				catch (Exception ex)
				{
					string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
					Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);

				}
			});
		}

		/// <summary>
		/// Received bytes and their count are passed to the registered socket unchanged, on a pool
		/// thread like EndConnect, so delivery order between two callbacks is up to the pool.
		/// </summary>
		public void EndReceive(Guid socketGuid, Int32 read, byte[] bout)
		{

			// Mono runs callbacks on the channel's receive loop; the host call that follows here would wait there
			// for a reply that the loop can't read, so the work goes to the thread pool.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					TwoSockets tSocket = (TwoSockets)mSocketList[socketGuid];
					tSocket.cbRecvT(socketGuid, read, bout);
				}
				catch (Exception ex)
				{
					string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
					Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);

				}
			});
		}

		/// <summary>
		/// Unlike EndConnect and EndReceive this runs inline on the callback thread.
		/// </summary>
		public void EndSend(Guid socketGuid, Int32 send)
		{

			try
			{
				TwoSockets tSocket = (TwoSockets)mSocketList[socketGuid];
				tSocket.cbSendT(socketGuid, send);
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		/// <summary>
		/// Loads the selected file with whitespace preserved, encrypts it in place with the
		/// certificate named by CertThumb, and returns the outer XML. Any failure is logged and ""
		/// is returned; a ConfigType outside the three cases leaves the document empty.
		/// </summary>
		public string GetClientConfig(ConfigType configType, string client)
		{

			XmlDocument xmlDoc;
			string xmlString = "";

			try
			{
				xmlDoc = new XmlDocument();
				xmlDoc.PreserveWhitespace = true;

				switch (configType)
				{
					case ConfigType.Client:		xmlDoc.Load(Thread.GetDomain().BaseDirectory + "\\ZENRETIX.Conciliator.ClientService.exe.config");
												break;
					case ConfigType.ssl:		string path = ConfigurationManager.AppSettings["SSLPath"].ToString();
												xmlDoc.Load(path);
												break;
					case ConfigType.clientAcc:	xmlDoc.Load(Thread.GetDomain().BaseDirectory + "\\ClientAcc.xml");
												break;
				}

				string thumb = GetCertThumb();

				
				SecurityHelper.CertEncryptXML(xmlDoc, thumb);

				xmlString = xmlDoc.OuterXml;
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
			return xmlString;
		}

		/// <summary>
		/// Mirror of GetClientConfig: decrypts the received XML, then reloads it without preserved
		/// whitespace so Save writes it indented. A ConfigType outside the three cases is parsed
		/// but never saved.
		/// </summary>
		public void SaveClientConfig(string configXML, ConfigType configType, string client)
		{

			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.PreserveWhitespace = true;

				xmlDoc.LoadXml(configXML);

				switch (configType)
				{
					// A client config is written to both the service's and the process's
					// .exe.config, so both programs pick up the same settings.
					case ConfigType.Client:		SecurityHelper.CertDecryptXML(xmlDoc);

												xmlDoc.PreserveWhitespace = false;
												xmlDoc.LoadXml(xmlDoc.OuterXml);

    											xmlDoc.Save(Thread.GetDomain().BaseDirectory + "\\ZENRETIX.Conciliator.ClientService.exe.config");
												xmlDoc.Save(Thread.GetDomain().BaseDirectory + "\\ZENRETIX.Conciliator.ClientProcess.exe.config");
												break;
					case ConfigType.ssl:		SecurityHelper.CertDecryptXML(xmlDoc);
												string path = ConfigurationManager.AppSettings["SSLPath"].ToString();

												xmlDoc.PreserveWhitespace = false;
												xmlDoc.LoadXml(xmlDoc.OuterXml);

												xmlDoc.Save(path);
												break;
					case ConfigType.clientAcc:	SecurityHelper.CertDecryptXML(xmlDoc);

												xmlDoc.PreserveWhitespace = false;
												xmlDoc.LoadXml(xmlDoc.OuterXml);

												xmlDoc.Save(Thread.GetDomain().BaseDirectory + "\\ClientAcc.xml");
												break;
				}
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}


		/// <summary>
		/// Called by the service. The requestID is sent back with the encrypted XML so the service
		/// can match the reply; a failed read sends "".
		/// </summary>
		public void RequestClientConfig(Guid requestID, ConfigType configType, string client)
		{
			try
			{
				mProxy.ReturnClientConfig(requestID, GetClientConfig(configType, client));
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}

		/// <summary>
		/// Starts RestartClientService.cmd from the base directory and returns at once without
		/// waiting for it; a missing script is only logged.
		/// </summary>
		public void RestartClient(string client)
		{
			try
			{
				System.Diagnostics.Process p = new System.Diagnostics.Process();
				p.StartInfo.FileName = Thread.GetDomain().BaseDirectory + "\\RestartClientService.cmd";
				p.Start();
			}
			catch (Exception ex)
			{
				string m = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, m);
			}
		}
	}
}
