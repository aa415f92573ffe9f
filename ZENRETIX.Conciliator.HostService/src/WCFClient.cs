/*
 * Keeps a duplex WCF channel from this host to the WCFForwarderBroker open, with callbacks
 * delivered to Host.WCFForwarder. StartHost reads the client string and keep-alive interval, then
 * calls InitProxy. InitProxy aborts any earlier channel, builds a certificate-secured endpoint
 * from appSettings, checks IsAlive, starts a session thread and logs on. Only an accepted logon
 * sets mConnected. Two paths rebuild the channel: ChannelFaulted when a logged-on channel faults,
 * and KeepAliveCheck on each timer tick. Both, like InitProxy, are Synchronized methods, so they
 * lock this instance and never run at the same time.
 */
using System;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Timers;
using ZENRETIX.Conciliator.Shared;
using System.Reflection;
using ZENRETIX.Conciliator.UtilityLayer;


namespace ZENRETIX.Conciliator.HostService 
{
	public class WCFClient
	{
   #region private variables
		
    /// <summary>
    /// Must be set before StartHost, because InitProxy creates the callback context from
    /// Host.WCFForwarder.
    /// </summary>
    private WCFHost mHost;
    /// <summary>
    /// Holds "HostID;HostPlace", built by GetClient.
    /// </summary>
    private string mClient;
    /// <summary>
    /// Created in StartHost. KeepAliveCheck and StopHost stop and restart it.
    /// </summary>
    private System.Timers.Timer mTimer;
    private IWCFForwarderBroker mProxy;
    /// <summary>
    /// Cleared at the start of each InitProxy and set only after the broker accepts LogonDMZHost.
    /// ChannelFaulted reconnects only while it is true.
    /// </summary>
    private bool mConnected;
    
    #endregion

    #region Public Properties

    public System.Timers.Timer KeepAliveTimer
    {
      get { return mTimer; }
    }

    public WCFHost Host
    {
      get { return mHost; }
      set { mHost = value; }
    }

    public IWCFForwarderBroker Proxy
    {
      get { return mProxy; }
      set { mProxy = value; }
    }

    public string Client
    {
      get { return mClient; }
      set { mClient = value; }
    }

    #endregion


    public void StartHost()
    {
      // Declared outside the try so the finally block can see whether a keep-alive interval was
      // configured.
      int lKeepAliveTimespan=0;
      
      try
      {
        //load broker service config
        Client = GetClient();
        //load KeepAlive Timer
        mTimer = new System.Timers.Timer();
        // The setting is in seconds, and 0 disables the check. For example, 60 gives an Interval
        // of 60000 ms.
        lKeepAliveTimespan = GetKeepAliveInterval();
        if (lKeepAliveTimespan!=0) 
        {
          mTimer.Elapsed += new System.Timers.ElapsedEventHandler(KeepAliveCheck);
          mTimer.Interval = lKeepAliveTimespan*1000;        
        }
        else 
          mTimer.Enabled=false;

        //load channelfactory for proxy
        InitProxy();
        
      }
      catch (Exception ex)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, ex.Message); 
        Logging.WriteError( System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
         
      } //catch
      finally
      {
        // The timer is started even if InitProxy failed, so a keep-alive tick can later rebuild an
        // existing channel. If reading the interval threw, the value is still 0 and the timer
        // stays off.
        if (lKeepAliveTimespan!=0) mTimer.Start();
      }//finally
    }//StartHost

    



    /// <summary>
    /// Load Channel Factory for WCFForwardBroker und try to open channel
    /// </summary>
    /// <exception cref="Exception">Something bad happened</exception>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void InitProxy()
    {
      EndpointAddress endpointAddress;
      bool lIsAlive;
      Binding lBinding;
      int lPos;
      string DMZCertThumb;
      string CertThumb;
      string Host;
      X509Certificate2 DMZCert;
      X509Certificate2 Cert;
      EndpointIdentity endpointIdentity;
      try
      {
        // the channel of an earlier connect is given up
        if (mProxy != null)
          ((ICommunicationObject)mProxy).Abort();
        mProxy = null;
        mConnected=false;

        // Expected in "host:port" form: net.tcp uses it unchanged, while the http branch cuts it
        // at the colon.
        Host = GetWCFForwarderBrokerHost();
        DMZCertThumb = GetCertDMZThumb();
        DMZCert = SecurityHelper.GetCert(DMZCertThumb);
        // The channel accepts the service only if it presents this DMZ certificate as its
        // identity.
        endpointIdentity = EndpointIdentity.CreateX509CertificateIdentity(DMZCert);

        // Reads UseHttpforProxy. True switches to HTTP on port 80 with the WS binding.
        if (!GetProxyMode()) 
        {
          endpointAddress = new EndpointAddress(new Uri("net.tcp://" + Host + "/WCFForwarderBroker"), endpointIdentity);
          lBinding = SharedInfos.CreateBinding();
        }
        else
        { 
          lPos = Host.IndexOf(":");
          Host = Host.Substring(0, lPos);
          Host = Host + ":80";
          endpointAddress = new EndpointAddress(new Uri("http://" + Host + "/WCFForwarderBroker"), endpointIdentity);
          lBinding = SharedInfos.CreateWSBinding();
        }
      
        //Sessionchannel anlegen
        //create channelfactory for proxy with parameter for endpoint and transmissionmode
        DuplexChannelFactory<IWCFForwarderBroker> factory =
            new DuplexChannelFactory<IWCFForwarderBroker>(
            new InstanceContext(this.Host.WCFForwarder), lBinding, endpointAddress);

        // The client authenticates with the certificate named by CertThumb. With PeerTrust, the
        // service certificate is accepted only if it is in the trusted people store.
        CertThumb = GetCertThumb();
        Cert = SecurityHelper.GetCert(CertThumb);
        factory.Credentials.ClientCertificate.Certificate = Cert;
        factory.Credentials.ServiceCertificate. Authentication.CertificateValidationMode =X509CertificateValidationMode.PeerTrust;
      
        //create proxy channel for WCFForwarderBroker
        mProxy = factory.CreateChannel();

        //register Faulted event
        ((IContextChannel)mProxy).Faulted += new EventHandler(ChannelFaulted);
        //set Operation timespan for proxy to 30 seconds		
        ((IContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);


        //handshake, DMZHost call IsAlive to check whether conection still available
        lIsAlive = mProxy.IsAlive;
			
        //reset Operation timespan for proxy to max (a finite one: Mono fails the next duplex call on MaxValue)
        ((IContextChannel)mProxy).OperationTimeout = TimeSpan.FromMilliseconds(int.MaxValue);

        // Runs after the IsAlive handshake, so the session thread gets a channel that has already
        // answered. StartSession blocks for about two seconds before the logon below.
        StartSession(Client);

        String strHostName = System.Net.Dns.GetHostName();

        string ip = getLocalIP();

        // Stays empty when no Windows identity is available.
        string username = "";
        if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
        {
          username = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
        }

        string HostID = System.Configuration.ConfigurationManager.AppSettings["HostID"].ToString();


        // The broker's answer decides whether this channel counts as connected.
        bool lContinue = mProxy.LogonDMZHost(HostID, ip, strHostName, username);

        if (lContinue)
          mConnected = true;
        else
        {
          // After a refused logon, mConnected stays false, so ChannelFaulted ignores this channel.
          // The next keep-alive tick fails calling IsAlive on the closed channel and then calls
          // InitProxy again.
          string mess = "You don't have the corresponding authorisation: " + Client + " DMZ: " + Host + "!";
          mess = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
          System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, mess);
          Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
          ((ICommunicationObject)mProxy).Close();
        }
        
      }
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        // Every failure is wrapped and rethrown. StartHost and ChannelFaulted log it, and a throw
        // from KeepAliveCheck's retry reaches its outer catch.
        throw new Exception(mess,e);
      } //catch
    }//InitProxy

    private string getLocalIP()
    {
      // Stays empty when no address qualifies.
      string ip = "";
      try
      {
        string strHostName = System.Net.Dns.GetHostName();
        IPHostEntry iphostentry = System.Net.Dns.GetHostEntry(strHostName);

        foreach (IPAddress ipaddress in iphostentry.AddressList)
        {
          if (ipaddress.ToString() != "127.0.0.1" && ipaddress.ToString().Substring(0,3)!="169")
          {
            ip = ipaddress.ToString();
          }
        }
      }
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess, e);
      } //catch
      return ip;
    }

    private bool GetProxyMode()
		{
			try
			{
        //Get Transmission Mode
        string TransMode = System.Configuration.ConfigurationManager.AppSettings["UseHttpforProxy"].ToString();
        // bool.Parse accepts "true" or "false" in any case. Any other text, or a missing key
        // (null.ToString()), throws, and the catch wraps the error.
        return bool.Parse(TransMode);
			}
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess,e);
      } //catch
		}//GetProxyMode

    private string GetCertThumb()
    {
      string lThumb = "";
      try
      {
        // A missing key makes ToString() throw on null, and the catch wraps that with the method
        // name.
        lThumb = System.Configuration.ConfigurationManager.AppSettings["CertThumb"].ToString();

      }
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess, e);
      } //catch
      return lThumb;
    }//GetCertThumb

    private string GetCertDMZThumb()
    {
      string lThumb = "";
      try
      {
        // Same contract as GetCertThumb, applied to the certificate expected from the DMZ side.
        lThumb = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();

      }
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess, e);
      } //catch
      return lThumb;
    }//GetCertDMZThumb
    	

    

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void ChannelFaulted(object sender, EventArgs args)
    {
      string lSessID;
      string mess;
      try      
      {
        if (sender is IContextChannel)
        {
          // Reconnects only a session that had logged on and that no other thread has renewed
          // meanwhile; faults during setup or after a refused logon are ignored here.
          if (mConnected && ((ICommunicationObject)mProxy).State != CommunicationState.Opened) 
          {
            lSessID = ((IContextChannel)sender).SessionId;

            // InitProxy aborts the faulted channel and builds a new one. Its exceptions are caught
            // below and logged, not rethrown into the channel's event.
            InitProxy();

            mess = "Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
            mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
              MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
            Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
          }//if
        }
      }//try
      catch (Exception e)
      {
        mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void KeepAliveCheck(object sender, System.Timers.ElapsedEventArgs args)
    {
      bool lIsAlive;
      int lTry;
      string mess;
      try
      {
        // Stopped so a slow reconnect cannot overlap the next tick. The finally block restarts it.
        mTimer.Stop();

        if (mProxy != null)
        {
          //check whether proxy in broker is alive
          //when call fails --> reload proxy
          try
          {
            ((IContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);
                   
            // The loop runs for lTry 1 and 2: up to two attempts, with a 500 ms pause after each
            // failure.
            for (lTry=1;lTry < 3; lTry++)
            {
              try
              {
                lIsAlive = mProxy.IsAlive;
                break;
              }
              catch{Thread.Sleep(500);}
            }//for
                   
            // This is queried again whatever the loop produced. If both attempts failed, this call
            // usually throws too, and the catch below reconnects.
            lIsAlive = mProxy.IsAlive;
            if (!lIsAlive)
            {
              InitProxy();       
              mess= "Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
              mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
              Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
            }
          }
          //try
          catch
          {
            // Any failure in the check leads to a full reconnect. If InitProxy throws here, the
            // outer catch logs it.
            InitProxy();
       
            mess = "Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
            mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
              MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
            Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
          }//catch
        }
      }//try
      catch(Exception e)
      {    
        mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }//catch
      finally
      {
        // Restores the long timeout that InitProxy leaves on a working channel.
        if (mProxy != null) ((IContextChannel)mProxy).OperationTimeout = TimeSpan.FromMilliseconds(int.MaxValue);        
        // Runs in every case, so checks continue after errors.
        mTimer.Start();//restart timer
      }
    }//KeepAliveCheck   

    

    private string GetWCFForwarderBrokerHost()
    {
      try
      {
        return System.Configuration.ConfigurationManager.AppSettings["WCFForwarderBrokerHost"].ToString();
      }//try
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess,e);
      }//catch
    }//GetWCFForwarderBrokerHost

    

    private int GetKeepAliveInterval() 
    {
      try
      {
        string lInterval = System.Configuration.ConfigurationManager.AppSettings["KeepAliveInterval"].ToString();
        // Non-numeric text throws FormatException, which the catch wraps.
        return Convert.ToInt32(lInterval);
      }//try
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess,e);
      }//catch 
    }//GetKeepAliveInterval

    /// <summary>
    /// Close channels related to proxy, should be called when Service ist stopping
    /// </summary>
    public void StopHost()
    {
      try
      {
        // The timer is stopped first so a tick cannot reopen the channel while it is being
        // aborted.
        mTimer.Stop();
        if (mProxy != null) ((ICommunicationObject)mProxy).Abort(); // Close waits a minute for the duplex session under Mono
      }
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);
      }
    }



    private string GetHost()
    {
      try
      {
        IPHostEntry iphostentry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
	      System.Collections.IEnumerator myEnum = iphostentry.AddressList.GetEnumerator();
        string host = "";
	      while(myEnum.MoveNext())
	      {
		      IPAddress s = (IPAddress)myEnum.Current;
		      host = s.ToString();
          // Returns the first address containing "192.168.100". Otherwise it returns the last
          // address in the list, or "" when the list is empty.
          if (host.Contains("192.168.100")) break;
		      
	      }
        return host;
      }//try
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess,e);
      }//catch
    }//GetHost

    


    private string GetClient()
    {
      try
      {
        string lHostID = "";
        string lHostPlace = "";

        lHostID = System.Configuration.ConfigurationManager.AppSettings["HostID"].ToString();
        lHostPlace = System.Configuration.ConfigurationManager.AppSettings["HostPlace"].ToString();
       
        // For example, HostID "H1" and HostPlace "P1" give "H1;P1".
        return lHostID + ";" + lHostPlace;
      }//try
      catch (Exception e)
      {
        string mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        throw new Exception(mess,e);
      }//catch
    }//GetClient


    private void StartSession(string client)
    {
      Thread broadcastThread;
      string mess;

      try
      {
        // The session runs on its own thread with the current proxy. Exceptions raised inside that
        // thread are not caught here.
        BrokerBroadcastObject bb = new BrokerBroadcastObject(mProxy,client);
        broadcastThread = new Thread(new ThreadStart(bb.StartSession));
        broadcastThread.Start();
        // Gives the session thread two seconds before InitProxy goes on to LogonDMZHost.
        Thread.Sleep(2000);
      }//try
      catch (Exception e)
      {
        mess = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
        mess = String.Format(mess, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
          MethodBase.GetCurrentMethod().Name, e.Message);
        Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, mess);             
      }//catch 
    }//StartSession

     
	}//WCFClient
}//ZENRETIX.Conciliator.HostService
