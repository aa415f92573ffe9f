// Stand-in for the Conciliator DMZ broker (service Conciliator.DMZBroker), a server outside this repository.
// One object serves the three endpoints that the project's programs call:
//   /WCFForwarder        clients and configurators (IWCFForwarder); a client's relay calls go on to the host
//                        that its LogonDMZClient named, the host's End calls come back to the client;
//   /WCFForwarderBroker  hosts (IWCFForwarderBroker); a host logs on and is called back (HostContracts.cs);
//   /WCFHostUpdater      updaters (IWCFUpdater); the files of <UpdateFolder>/<UpdateType>/ with their versions.
// The DMZ authorisation document is kept as it comes in a file; the session lists and items come from the
// sessions held here. Logons are not checked against the authorisation document (it is encrypted with the
// DMZ certificate): a client or configurator is let on when the host or client that it names is logged on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.DMZBroker
{
    /// <summary>One session on the broker: a host, client, configurator or updater.</summary>
    public class Party
    {
        public string SessionID;
        public string Name = "";
        public string Role = "";
        public string ID = "";
        public string HostID = "";
        public SessionItem Item;
        public IContextChannel Channel;
        public IWCFForwarderCallback Client;
        public IHostCallback Host;
        /// <summary>A host answers one relayed two-way call at a time: the call, the reply it awaits.</summary>
        public readonly object CallLock = new object();
        public string AwaitedReply;
        public TaskCompletionSource<string> Awaited;
    }

    /// <summary>A relayed socket: the Guid the host gave it, its client and host sessions.</summary>
    public class Relay
    {
        public Party Client;
        public Party Host;
        public SessionItem Item;
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DMZBroker : IWCFForwarder, IHostBroker, IWCFUpdater
    {
        private const int cREPLY_TIMEOUT = 30000;
        private readonly Dictionary<string, Party> mParties = new Dictionary<string, Party>();
        private readonly Dictionary<Guid, Relay> mRelays = new Dictionary<Guid, Relay>();
        private readonly Dictionary<Guid, TaskCompletionSource<string>> mConfigRequests = new Dictionary<Guid, TaskCompletionSource<string>>();
        private readonly string mAuthFile;
        private readonly string mUpdateFolder;
        private ServiceHost mServiceHost;

        public DMZBroker(string authFile, string updateFolder)
        {
            mAuthFile = authFile;
            mUpdateFolder = updateFolder;
        }

        /// <summary>Opens the three endpoints, each on its own host:port (Mono listens once on a port).</summary>
        public void Start(string forwarderHost, string brokerHost, string updaterHost)
        {
            // Mono's net.tcp keeps a pool thread waiting on each open session and each listener; with the pool's
            // few threads the next connection's handshake was seen to wait forever.
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 100), Math.Max(ports, 100));
            mServiceHost = new ServiceHost(this);
            ServiceThrottlingBehavior throttling = new ServiceThrottlingBehavior();
            throttling.MaxConcurrentCalls = 1000;
            throttling.MaxConcurrentSessions = 1000;
            mServiceHost.Description.Behaviors.Add(throttling);
            mServiceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            mServiceHost.AddServiceEndpoint(typeof(IWCFForwarder), SharedInfos.CreateBinding(), "net.tcp://" + forwarderHost + "/WCFForwarder");
            mServiceHost.AddServiceEndpoint(typeof(IHostBroker), SharedInfos.CreateBinding(), "net.tcp://" + brokerHost + "/WCFForwarderBroker");
            mServiceHost.AddServiceEndpoint(typeof(IWCFUpdater), SharedInfos.CreateBinding(), "net.tcp://" + updaterHost + "/WCFHostUpdater");
            mServiceHost.Open();
        }

        public void Stop()
        {
            if (mServiceHost != null)
                mServiceHost.Abort();
        }

        #region sessions

        /// <summary>The caller's session, noted on its first call and dropped when its channel ends.</summary>
        private Party Current()
        {
            OperationContext context = OperationContext.Current;
            string sessionID = context.SessionId ?? "";
            lock (mParties)
            {
                Party party;
                if (!mParties.TryGetValue(sessionID, out party))
                {
                    party = new Party { SessionID = sessionID, Channel = context.Channel };
                    mParties[sessionID] = party;
                    EventHandler drop = (s, e) => Drop(party);
                    context.Channel.Closed += drop;
                    context.Channel.Faulted += drop;
                }
                return party;
            }
        }

        private void Drop(Party party)
        {
            lock (mParties)
            {
                mParties.Remove(party.SessionID);
            }
            lock (mRelays)
            {
                foreach (Guid socketGuid in mRelays.Where(r => r.Value.Client == party || r.Value.Host == party).Select(r => r.Key).ToList())
                    mRelays.Remove(socketGuid);
            }
        }

        private List<Party> Parties(string role)
        {
            lock (mParties)
            {
                return mParties.Values.Where(p => p.Role == role).ToList();
            }
        }

        private Party LoggedOnHost(string hostID)
        {
            return Parties("Host").FirstOrDefault(p => p.ID == (hostID ?? "").ToLower());
        }

        private Party FindParty(string sessionID)
        {
            lock (mParties)
            {
                Party party;
                mParties.TryGetValue(sessionID ?? "", out party);
                return party;
            }
        }

        private static string CallerIP()
        {
            object property;
            if (OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property))
                return ((RemoteEndpointMessageProperty)property).Address;
            return "";
        }

        /// <summary>
        /// Notes who logged on, in the session item that the DMZ tab lists. A party that logs on again from
        /// a new session (after a reconnect) replaces its old one, whose end Mono does not report.
        /// </summary>
        private Party Logon(string role, string id, string ip, string machine, string user, string targetID, string targetIP, string targetPort)
        {
            Party party = Current();
            party.Role = role;
            party.ID = (id ?? "").ToLower();
            party.HostID = (targetID ?? "").ToLower();
            List<Party> replaced;
            lock (mParties)
            {
                replaced = mParties.Values.Where(p => p != party && p.Role == role && p.ID == party.ID && p.HostID == party.HostID).ToList();
            }
            foreach (Party old in replaced)
            {
                Drop(old);
                old.Channel.Abort();
            }
            party.Item = new SessionItem(Guid.Empty, party.SessionID, ip, user, machine, party.ID, party.Name, "", role, targetID ?? "", targetID ?? "", targetIP ?? "", targetPort ?? "");
            return party;
        }

        private static byte[] Serialize(Party party)
        {
            return party == null || party.Item == null ? null : SharedInfos.Serialize(party.Item);
        }

        #endregion

        #region shared by the three endpoints

        public bool IsAlive
        {
            get { return true; }
        }

        public void StartSession(string client)
        {
            Current().Name = client ?? "";
        }

        #endregion

        #region /WCFForwarderBroker: hosts

        public bool LogonDMZHost(string hostID, string hostIP, string hostMachine, string hostUser)
        {
            Party party = Logon("Host", hostID, hostIP, hostMachine, hostUser, "", "", "");
            party.Host = OperationContext.Current.GetCallbackChannel<IHostCallback>();
            return true;
        }

        public void EndConnect(Guid socketGuid)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay != null)
                relay.Client.Client.EndConnect(socketGuid);
        }

        public void EndReceive(Guid socketGuid, int read, byte[] bout)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay == null)
                return;
            if (read > 0)
                relay.Item.AddReceive(read);
            relay.Client.Client.EndReceive(socketGuid, read, bout);
        }

        public void EndSend(Guid socketGuid, int send)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay != null)
                relay.Client.Client.EndSend(socketGuid, send);
        }

        /// <summary>A host's reply to a call sent to it: hands the value to the call that awaits it.</summary>
        public void Reply(Message message)
        {
            Party host = Current();
            TaskCompletionSource<string> awaited = host.Awaited;
            if (awaited == null || message.IsEmpty)
                return;
            if (message.IsFault)
            {
                awaited.TrySetException(new FaultException(MessageFault.CreateFault(message, int.MaxValue), message.Headers.Action));
                return;
            }
            XElement body = XElement.Parse(message.GetReaderAtBodyContents().ReadOuterXml());
            if (body.Name.LocalName == host.AwaitedReply)
            {
                XElement result = body.Elements().FirstOrDefault();
                awaited.TrySetResult(result == null ? "" : result.Value);
            }
        }

        /// <summary>Sends a two-way call of IWCFForwarder to a host (one-way) and waits for its reply.</summary>
        private string CallHost(Party host, string operation, Action<IHostCallback> send)
        {
            if (host == null || host.Host == null)
                throw new FaultException("The host is not logged on to the DMZ.");
            lock (host.CallLock)
            {
                TaskCompletionSource<string> awaited = new TaskCompletionSource<string>();
                host.AwaitedReply = operation + "Response";
                host.Awaited = awaited;
                try
                {
                    send(host.Host);
                    if (!awaited.Task.Wait(cREPLY_TIMEOUT))
                        throw new TimeoutException("No answer of host " + host.ID + " to " + operation + ".");
                    return awaited.Task.Result;
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException;
                }
                finally
                {
                    host.Awaited = null;
                }
            }
        }

        private Relay FindRelay(Guid socketGuid)
        {
            lock (mRelays)
            {
                Relay relay;
                mRelays.TryGetValue(socketGuid, out relay);
                return relay;
            }
        }

        #endregion

        #region /WCFForwarder: clients

        public string GetPublicIP()
        {
            return CallerIP();
        }

        /// <summary>Asked of the host named, when it is logged on.</summary>
        public bool CheckAuthDMZClientForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            Party host = LoggedOnHost(hostID);
            return host != null && bool.Parse(CallHost(host, "CheckAuthDMZClientForHost", h => h.CheckAuthDMZClientForHost(clientID, clientIP, clientMachine, clientUser, hostID)));
        }

        /// <summary>Notes the client's session and host; the host named decides, when it is logged on.</summary>
        public bool LogonDMZClient(string clientID, string clientIP, string clientMachine, string clientUser, string hostID, string targetIP, string targetPort)
        {
            Party party = Logon("Client", clientID, clientIP, clientMachine, clientUser, hostID, targetIP, targetPort);
            party.Client = OperationContext.Current.GetCallbackChannel<IWCFForwarderCallback>();
            Party host = LoggedOnHost(hostID);
            return host != null && bool.Parse(CallHost(host, "LogonDMZClient", h => h.LogonDMZClient(clientID, clientIP, clientMachine, clientUser, hostID, targetIP, targetPort)));
        }

        /// <summary>The host named at logon opens the socket; its Guid names the relay on all three sides.</summary>
        public Guid StartSocket(string ip, int port)
        {
            Party client = Current();
            Party host = LoggedOnHost(client.HostID);
            Guid socketGuid = new Guid(CallHost(host, "StartSocket", h => h.StartSocket(ip, port)));
            if (socketGuid == Guid.Empty)
                return socketGuid;
            SessionItem c = client.Item;
            SessionItem item = new SessionItem(socketGuid, c.SessionID, c.ClientIP, c.ClientUser, c.ClientMachine, c.ClientID, c.ClientName, c.ClientThumb, c.RoleName, c.TargetID, c.TargetName, ip, port.ToString());
            lock (mRelays)
            {
                mRelays[socketGuid] = new Relay { Client = client, Host = host, Item = item };
            }
            return socketGuid;
        }

        public void BeginConnect(Guid socketGuid, string remoteEndPoint, string remoteHost, string user)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay != null)
                relay.Host.Host.BeginConnect(socketGuid, remoteEndPoint, remoteHost, user);
        }

        public void BeginReceive(Guid socketGuid, byte[] buffer, int size)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay != null)
                relay.Host.Host.BeginReceive(socketGuid, buffer, size);
        }

        public void BeginSend(Guid socketGuid, byte[] buffer, int size)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay == null)
                return;
            relay.Item.AddSend(size);
            relay.Host.Host.BeginSend(socketGuid, buffer, size);
        }

        public void Close(Guid socketGuid)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay == null)
                return;
            lock (mRelays)
            {
                mRelays.Remove(socketGuid);
            }
            relay.Host.Host.Close(socketGuid);
        }

        public void Shutdown(Guid socketGuid)
        {
            Relay relay = FindRelay(socketGuid);
            if (relay != null)
                relay.Host.Host.Shutdown(socketGuid);
        }

        #endregion

        #region /WCFForwarder: configurators

        public bool CheckAuthDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            return LoggedOnHost(hostID) != null;
        }

        public bool LogonDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            Logon("Configurator", clientID, clientIP, clientMachine, clientUser, hostID, "", "");
            return LoggedOnHost(hostID) != null;
        }

        public bool LogonDMZConfiguratorForClient(string clientID, string clientIP, string clientMachine, string clientUser, string targetClientID)
        {
            // keyed by the client it names, so that it and the configurator's DMZ session do not replace each other
            Logon("Configurator", clientID, clientIP, clientMachine, clientUser, targetClientID, "", "");
            return LoggedOnClient(targetClientID) != null;
        }

        public bool LogonDMZConfiguratorForDMZ(string clientID, string clientIP, string clientMachine, string clientUser)
        {
            Logon("Configurator", clientID, clientIP, clientMachine, clientUser, "", "", "");
            return true;
        }

        private Party LoggedOnClient(string clientID)
        {
            return Parties("Client").FirstOrDefault(p => p.ID == (clientID ?? "").ToLower());
        }

        public string GetConfig(ConfigType configType)
        {
            return CallHost(LoggedOnHost(Current().HostID), "GetConfig", h => h.GetConfig(configType));
        }

        public void SaveConfig(string configXML, ConfigType configType)
        {
            CallHost(LoggedOnHost(Current().HostID), "SaveConfig", h => h.SaveConfig(configXML, configType));
        }

        public void RestartHost()
        {
            CallHost(LoggedOnHost(Current().HostID), "RestartHost", h => h.RestartHost());
        }

        /// <summary>Asks the client's session for its config and waits for its ReturnClientConfig.</summary>
        public string GetClientConfig(ConfigType configType, string client)
        {
            Party target = LoggedOnClient(client);
            if (target == null)
                throw new FaultException("The client is not logged on to the DMZ.");
            Guid requestID = Guid.NewGuid();
            TaskCompletionSource<string> awaited = new TaskCompletionSource<string>();
            lock (mConfigRequests)
            {
                mConfigRequests[requestID] = awaited;
            }
            try
            {
                target.Client.RequestClientConfig(requestID, configType, client);
                if (!awaited.Task.Wait(cREPLY_TIMEOUT))
                    throw new TimeoutException("No answer of client " + client + ".");
                return awaited.Task.Result;
            }
            finally
            {
                lock (mConfigRequests)
                {
                    mConfigRequests.Remove(requestID);
                }
            }
        }

        public void ReturnClientConfig(Guid requestID, string configXML)
        {
            TaskCompletionSource<string> awaited;
            lock (mConfigRequests)
            {
                mConfigRequests.TryGetValue(requestID, out awaited);
            }
            if (awaited != null)
                awaited.TrySetResult(configXML);
        }

        public void SaveClientConfig(string configXML, ConfigType configType, string client)
        {
            Party target = LoggedOnClient(client);
            if (target != null)
                target.Client.SaveClientConfig(configXML, configType, client);
        }

        public void RestartClient(string client)
        {
            Party target = LoggedOnClient(client);
            if (target != null)
                target.Client.RestartClient(client);
        }

        #endregion

        #region /WCFForwarder: the DMZ tab

        /// <summary>The authorisation document as last saved; an empty one before the first save.</summary>
        public string GetDMZAuth()
        {
            return File.Exists(mAuthFile) ? File.ReadAllText(mAuthFile) : "<Authorisation />";
        }

        public void SaveDMZAuth(string authXML)
        {
            File.WriteAllText(mAuthFile, authXML);
        }

        /// <summary>Key: host id and session id, value: session id.</summary>
        public Hashtable GetConnectedHosts()
        {
            Hashtable hosts = new Hashtable();
            foreach (Party host in Parties("Host"))
                hosts[host.ID + ";" + host.SessionID] = host.SessionID;
            return hosts;
        }

        public ArrayList GetConnectedLoggedOnClients(string configInstance)
        {
            return new ArrayList(Parties("Client").Where(p => p.ID == (configInstance ?? "").ToLower()).Select(p => p.SessionID).ToList());
        }

        public ArrayList GetConnectedLoggedOnUpdaters(string configInstance)
        {
            return new ArrayList(Parties("Updater").Where(p => p.ID == (configInstance ?? "").ToLower()).Select(p => p.SessionID).ToList());
        }

        /// <summary>The relays of a client session (or of every session of a client id).</summary>
        public ArrayList GetOpenSocketList(string clientID)
        {
            lock (mRelays)
            {
                return new ArrayList(mRelays.Where(r => r.Value.Client.SessionID == clientID || r.Value.Client.ID == (clientID ?? "").ToLower()).Select(r => (object)r.Key).ToList());
            }
        }

        /// <summary>Ends a session: its channel is aborted, its relays are closed on the host.</summary>
        public void KickClient(string sessionID)
        {
            Party party = FindParty(sessionID);
            if (party == null)
                return;
            List<KeyValuePair<Guid, Relay>> relays;
            lock (mRelays)
            {
                relays = mRelays.Where(r => r.Value.Client == party).ToList();
            }
            foreach (KeyValuePair<Guid, Relay> relay in relays)
                relay.Value.Host.Host.Close(relay.Key);
            Drop(party);
            party.Channel.Abort();
        }

        public byte[] GetSessionItemForHostSession(string sessionID)
        {
            return Serialize(FindParty(sessionID));
        }

        public byte[] GetSessionItemForSession(string sessionID)
        {
            return Serialize(FindParty(sessionID));
        }

        public byte[] GetSessionItemForUpdaterSession(string sessionID)
        {
            return Serialize(FindParty(sessionID));
        }

        public byte[] GetSessionItemForGuid(Guid socketGuid)
        {
            Relay relay = FindRelay(socketGuid);
            return relay == null ? null : SharedInfos.Serialize(relay.Item);
        }

        #endregion

        #region /WCFHostUpdater: updaters

        public bool LogonDMZUpdater(string clientID, string clientIP, string clientMachine, string clientUser)
        {
            Logon("Updater", clientID, clientIP, clientMachine, clientUser, "", "", "");
            return true;
        }

        private string UpdatePath(UpdateType updateType, string assemblyName)
        {
            return Path.Combine(mUpdateFolder, updateType.ToString(), Path.GetFileName(assemblyName ?? ""));
        }

        public ArrayList GetAssemblies(UpdateType updateType)
        {
            string folder = Path.Combine(mUpdateFolder, updateType.ToString());
            ArrayList names = new ArrayList();
            if (Directory.Exists(folder))
                names.AddRange(Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToList());
            return names;
        }

        /// <summary>
        /// The served file's version, taken as the updater takes the local one: the assembly version of a
        /// .dll or .exe, else the last write time as yyyy.MM.dd HH:mm:ss. Versions compare as versions,
        /// times as text (the format sorts).
        /// </summary>
        public bool HasNewFileVersion(UpdateType updateType, string assemblyName, string localVersion)
        {
            string path = UpdatePath(updateType, assemblyName);
            if (!File.Exists(path))
                return false;
            string extension = Path.GetExtension(path).ToUpper();
            string served = extension == ".DLL" || extension == ".EXE"
                ? AssemblyName.GetAssemblyName(path).Version.ToString()
                : string.Format("{0:yyyy.MM.dd HH:mm:ss}", File.GetLastWriteTime(path));
            Version servedVersion, local;
            if (Version.TryParse(served, out servedVersion) && Version.TryParse(localVersion, out local))
                return servedVersion > local;
            return string.CompareOrdinal(served, localVersion) > 0;
        }

        public byte[] GetFile(UpdateType updateType, string assemblyName)
        {
            return File.ReadAllBytes(UpdatePath(updateType, assemblyName));
        }

        #endregion
    }
}
