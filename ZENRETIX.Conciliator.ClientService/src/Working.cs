/*
 * Runs a background TCP listener that accepts client connections and hands each allowed one to a
 * TwoSockets pair, together with the shared WCFClient. The constructor reads an IP allow list from
 * ClientAcc.xml, and Listen starts the thread that runs Start. Each accepted socket must first
 * pass CheckAccessibility, which tests the remote IP against that list, and then
 * CheckLicenceAmount, which counts distinct clients by MAC address (or by IP when ARP fails) in
 * the caller's Hashtable. Stop sets a flag, closes the listening socket and aborts the thread.
 * IsRunning reports state from the listener field.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using ZENRETIX.Conciliator.UtilityLayer;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Configuration;
using ZENRETIX.Conciliator.CoreLib;

namespace ZENRETIX.Conciliator.ClientService
{
    /// <summary>
    /// Owns one listening socket and its accept thread. WCFClient should be set before Listen,
    /// because every accepted connection dereferences it.
    /// </summary>
    public class Working
    {
        #region Properties

        // Handels communication with WCFServer
        WCFClient mWCFClient;
        /// <summary>
        /// Shared by every accepted connection. Each new TwoSockets gets this instance and is
        /// stored back into it, so the client always points at the most recently started pair.
        /// </summary>
        public WCFClient WCFClient
        {
            get { return mWCFClient; }
            set { mWCFClient = value; } 
        }
        #endregion  /*** Properties ***/

        #region Members

        // Network informations
        IPEndPoint mListenTo;
        /// <summary>
        /// Created and bound inside Start. The finally block there closes it and sets it to null,
        /// and IsRunning reads it, so it is non-null only while a bind/accept pass is active.
        /// </summary>
        Socket mListener;

        // Runtime logging mode
        int mLogMode;

        // Flag indicating whether service should stop or not
        bool mStop;

        // Thread instance where incoming connections are accepted
        Thread mThread;

        /// <summary>
        /// When true, the listener binds to loopback instead of IPAddress.Any, the same as when
        /// LocalMode is true.
        /// </summary>
        bool mIsSSL;

        /// <summary>
        /// Supplied by the caller and mutated here. Keys are PhysicalAddress or IPAddress values,
        /// and entries added by CheckLicenceAmount stay in the caller's table across connections.
        /// </summary>
        Hashtable mMacList;
        XmlDocument mAccessibilityXML;
        IPList mIPList;
        /// <summary>
        /// Set only when ClientAcc.xml has defaultAllow="false". While false, CheckAccessibility
        /// admits every address and mIPList is never consulted.
        /// </summary>
        bool mCheckAccessibility;
        /// <summary>
        /// Gives the listener its receive buffer size and is passed on to each TwoSockets.
        /// </summary>
        TargetEntry mTargetEntry;  
        #endregion  /*** Members ***/

        #region DLL Imports

        /// <summary>
        /// Windows IP Helper ARP lookup, used by GetMacFromIP. The MAC is written into the 64-bit
        /// value and the byte count into len, and a return of 0 means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "SendARP")]
        extern static Int32 SendARP(Int32 dest, Int32 host, ref Int64 mac, ref Int32 len);


        #endregion /*** DLL Imports ***/

        #region Methods

        /// <summary>
        /// The allow list is read once, at the end of construction, so later edits to ClientAcc.xml
        /// have no effect on an existing instance.
        /// </summary>
        public Working(IPEndPoint listen, int logMode, Hashtable macList, bool isSSL, TargetEntry targetEntry)
        {
            mLogMode = logMode;
            mListenTo = listen;
            mStop = false;
            mIsSSL = isSSL;
            mMacList = macList;
            mThread = null;
            mTargetEntry = targetEntry;
            FillAccessibility();
        }

        /// <summary>
        /// Fills mIPList from the Accessibility XML. Without an Activation node, or with
        /// defaultAllow="true", checking stays off. Any exception is logged and swallowed.
        /// </summary>
        private void FillAccessibility()
        {
            try
            {
                mAccessibilityXML = new XmlDocument();
                // With no resolver, the document loads without fetching any external DTDs or
                // entities.
                mAccessibilityXML.XmlResolver = null;
                string path = System.Threading.Thread.GetDomain().BaseDirectory;
                // Path.Combine inserts the separator itself, so a base directory with or without a
                // trailing slash gives the same path.
                path = System.IO.Path.Combine(path, "ClientAcc.xml"); // BaseDirectory has no closing / under mono-service
                mAccessibilityXML.Load(path);

                mIPList = new IPList();
                XmlNode activation = mAccessibilityXML.SelectSingleNode("Accessibility/Activation");
                if (activation != null)
                {
                    XmlNode defaultAllow = activation.Attributes.GetNamedItem("defaultAllow");

                    // A missing defaultAllow attribute makes defaultAllow null, so this throws,
                    // the catch logs it, and checking stays off.
                    bool isDefault = bool.Parse(defaultAllow.Value);
                    if (!isDefault)
                    {
                        // Set before any ranges are read. If a later section such as Masks or
                        // SingleIPs is missing, the resulting exception leaves checking on with
                        // only the entries added so far.
                        mCheckAccessibility = true;
                        XmlNode ranges = mAccessibilityXML.SelectSingleNode("Accessibility/Ranges");
                        XmlNodeList xmlRanges = ranges.SelectNodes("Range");
                        IEnumerator rEnum = xmlRanges.GetEnumerator();
                        while (rEnum.MoveNext())
                        {
                            XmlNode xmlRange = (XmlNode)rEnum.Current;
                            string from = xmlRange.Attributes.GetNamedItem("from").Value;
                            string to = xmlRange.Attributes.GetNamedItem("to").Value;
                            // Each Range adds an inclusive from/to span. Masks and single IPs
                            // below go into the same list, and CheckNumber tests against all of
                            // them.
                            this.mIPList.AddRange(from, to);
                        }

                        XmlNode masks = mAccessibilityXML.SelectSingleNode("Accessibility/Masks");
                        XmlNodeList xmlMasks = masks.SelectNodes("Mask");
                        rEnum = xmlMasks.GetEnumerator();
                        while (rEnum.MoveNext())
                        {
                            XmlNode xmlMask = (XmlNode)rEnum.Current;
                            string ip = xmlMask.Attributes.GetNamedItem("ip").Value;
                            string mask = xmlMask.Attributes.GetNamedItem("mask").Value;
                            this.mIPList.Add(ip, mask);
                        }

                        XmlNode singleIPs = mAccessibilityXML.SelectSingleNode("Accessibility/SingleIPs");
                        XmlNodeList xmlSingleIPList = singleIPs.SelectNodes("SingleIP");
                        rEnum = xmlSingleIPList.GetEnumerator();
                        while (rEnum.MoveNext())
                        {
                            XmlNode xmlSingleIP = (XmlNode)rEnum.Current;
                            string ip = xmlSingleIP.Attributes.GetNamedItem("ip").Value;
                            this.mIPList.Add(ip);
                        }
                    }
                }
            }
            catch (System.Exception ex1)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex1.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        // Start of Listener
        public bool Listen()
        {
            try
             {
                 // Start runs on this new thread for the life of the listener.
                 mThread = new Thread(new ThreadStart(this.Start));
                 mThread.Start();
                 // Yields the rest of the time slice so the new thread can get scheduled before
                 // IsAlive is read.
                 Thread.Sleep(0);
             }
             catch (System.Exception ex1)
             {
                 string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex1.Message);
                 Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
             }

             return mThread.IsAlive;
         }
        
        // Start connection listening thread
        private void Start()
        {
            // Never exits by itself. Only an abort ends it, and each failed pass closes the socket
            // and rebinds on the next pass.
            while (true)
            {
                // A port of 1 never binds; that pass only sleeps 5 seconds, and IsRunning still
                // reports true for it.
                if (mListenTo.Port != 1)
                {
                    try
                    {
                        // Because the finally block below resets mListener to null, each pass of
                        // the outer loop creates and binds a fresh socket.
                        if (mListener == null)
                        {
                            mListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            mListener.ReceiveBufferSize = this.mTargetEntry.bufferSize;
                            try
                            {
                                // A missing LocalMode setting throws a NullReferenceException
                                // rather than a SocketException. It reaches the outer catch, is
                                // logged, and the bind is retried after 2 seconds.
                                if (!bool.Parse(System.Configuration.ConfigurationManager.AppSettings["LocalMode"].ToString()) && !this.mIsSSL)
                                {
                                    mListener.Bind(new IPEndPoint(IPAddress.Any, mListenTo.Port));
                                }
                                else
                                {
                                    mListener.Bind(new IPEndPoint(IPAddress.Loopback, mListenTo.Port));
                                }

                                if (mLogMode > 0)
                                {
                                    string msg = String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                                            , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                                            , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                                            , MethodBase.GetCurrentMethod().Name
                                                                            , "Bound to " + mListenTo.ToString());
                                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                                }
                            }
                            catch (SocketException exSock1)
                            {
                                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                                        , MethodBase.GetCurrentMethod().Name
                                                                        , exSock1.Message + " Native: " + exSock1.NativeErrorCode);
                                // Wraps the bind error and the native code into a general
                                // exception, which the outer catch logs before waiting 2 seconds
                                // and retrying.
                                throw new System.Exception(msg, exSock1);
                            }
                        }

                        // Requests the largest backlog allowed; the operating system may apply a
                        // lower limit.
                        mListener.Listen(Int32.MaxValue);

                        if (mLogMode > 0)
                        {
                            string msg = String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                   , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                   , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                   , MethodBase.GetCurrentMethod().Name
                                                   , "Waiting for connection on " + mListenTo.ToString());
                            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                        }


                        while (true)
                        {
                            try
                            {
                                // Blocks until a client connects or until Stop closes mListener,
                                // which makes Accept throw a SocketException.
                                Socket ds = mListener.Accept();
                                
                                // Access is checked before the licence. A rejected address
                                // therefore never takes up a licence slot. A connection refused by
                                // either check is closed here.
                                if (CheckAccessibility(ds))
                                {
                                    if (CheckLicenceAmount(ds))
                                    {
                                        // A timeout of -1 means infinite, so blocking reads and
                                        // writes on this socket never time out.
                                        ds.ReceiveTimeout = -1;
                                        ds.SendTimeout = -1;

                                        // A new unconnected socket that TwoSockets receives next
                                        // to the accepted one.
                                        Socket dt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                        dt.ReceiveTimeout = -1;
                                        dt.SendTimeout = -1;

                                        TwoSockets ts = new TwoSockets(ds, dt, mTargetEntry, mLogMode);
                                        ts.WCFClient = this.WCFClient;
                                        // Overwrites the back-reference on every connection; a
                                        // null WCFClient throws here and ends this accept loop
                                        // through the general catch.
                                        ts.WCFClient.TwoSockets = ts;
                                        ts.Start();
                                    }
                                    else
                                        ds.Close();
                                }
                                else
                                    ds.Close();
                                // Forces a full garbage collection after every accepted or refused
                                // connection.
                                GC.Collect();
                            }
                            catch (System.Threading.ThreadAbortException)
                            {
                                // Mode 2 is the verbose level: it also logs aborts and socket
                                // closes, which mode 1 skips.
                                if (mLogMode == 2)
                                {
                                    string msg = String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                    , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                    , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                    , MethodBase.GetCurrentMethod().Name
                                                    , "Aborting listening mThread.");
                                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                                }

                                if (mListener != null)
                                {
                                    mListener.Close();
                                }
                                // The runtime raises ThreadAbortException again at the end of this
                                // catch, so the abort still passes through the outer catch and the
                                // finally block.
                                break;
                            }
                            catch (SocketException exSock)
                            {
                                // After Stop, a SocketException from Accept on the closed listener
                                // is expected and is not logged.
                                if (!mStop)
                                {
                                    string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                    , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                    , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                    , MethodBase.GetCurrentMethod().Name
                                                    , exSock.Message);
                                    Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                                }
                                // Leaving the accept loop runs the finally block, which closes the
                                // socket; the outer loop then binds again.
                                break;
                            }
                            catch (System.Exception ex)
                            {
                                // Skips logging the abort, matched by its message text, and any
                                // error after Stop.
                                if (!mStop && ex.Message.IndexOf("Thread was being aborted") == -1)
                                {
                                    string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                                            , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                                            , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                                            , MethodBase.GetCurrentMethod().Name
                                                                            , ex.Message);
                                     Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                                }
                                break;
                            }
                        }
                    }
                    catch (System.Exception ex1)
                    {
                        // Same filter as the inner handler. The 2-second pause also happens only
                        // when the error is logged, so a stop or abort never waits.
                        if (!mStop && ex1.Message.IndexOf("Thread was being aborted") == -1)
                        {
                            string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                                    , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                                    , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                                    , MethodBase.GetCurrentMethod().Name
                                                                    , ex1.Message);
                            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                            Thread.Sleep(2000);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from a bind/accept pass. Setting the field to null is
                        // what makes the next pass create a new socket.
                        if (mListener != null)
                        {
                            mListener.Close();
                            mListener = null;
                        }
                        if (mLogMode == 2)
                        {
                            string msg = String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                , MethodBase.GetCurrentMethod().Name
                                                , "Listening socket closed.");
                            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Waits before checking the port again. The empty catch swallows the
                        // interrupt that Stop sends to a sleeping thread.
                        Thread.Sleep(5000);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns whether the remote address may connect. It defaults to false, so an exception
        /// while reading the endpoint or checking the list refuses the connection.
        /// </summary>
        private bool CheckAccessibility(Socket s)
        {
            bool rc = false;
            try
            {
                IPAddress ip = ((IPEndPoint)s.RemoteEndPoint).Address;
                if (this.mCheckAccessibility)
                {
                    // The address is passed as dotted text, and the match is made against the
                    // ranges, masks and single IPs loaded by FillAccessibility.
                    rc = this.mIPList.CheckNumber(ip.ToString());
                }
                else
                {
                    rc = true;
                }
            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            return rc;
        }

        /// <summary>
        /// Admits a client if it is already in mMacList, or if the table holds fewer entries than
        /// the Licences setting. The setting is parsed again on every call.
        /// </summary>
        private bool CheckLicenceAmount(Socket s)
        {
            int licences;
            bool rc = true;
            try
            {
                licences = Convert.ToInt32(ConfigurationManager.AppSettings["Licences"].ToString());

                IPAddress ip = ((IPEndPoint)s.RemoteEndPoint).Address;
                // Prefers the MAC as the client key, so a client that changes IP on the local
                // segment still counts once.
                PhysicalAddress physAddr = GetMacFromIP(ip);
                bool found = false;
                if (physAddr == null)
                {
                    // When ARP fails, the IP itself is the key. The same client can therefore hold
                    // two entries if it is later resolved by MAC.
                    found = mMacList.ContainsKey(ip);
                }
                else
                {
                    found = mMacList.ContainsKey(physAddr);
                }
                if (!found)
                {
                    // The count includes entries the caller put in the table. Example: with
                    // Licences = 3 and two keys stored, a new client becomes the third and is
                    // admitted, a fourth new client is refused, and any stored client is still
                    // admitted.
                    if (mMacList.Count < licences)
                    {
                        if (physAddr != null)
                        {
                            // The key is the MAC and the value is the IP it was seen at.
                            mMacList.Add(physAddr, ip);
                        }
                        else
                        {
                            // Without a MAC, the IP serves as both key and value.
                            mMacList.Add(ip, ip);
                        }
                        rc = true;
                    }
                    else
                    {
                        rc = false;
                    }
                }
                else
                {
                    rc = true;
                }
            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            return rc;
        }

        
        /// <summary>
        /// Resolves an IPv4 address to its MAC through ARP. Returns null on a non-zero ARP result
        /// or on an exception.
        /// </summary>
        private PhysicalAddress GetMacFromIP(IPAddress ip)
        {
            PhysicalAddress rc = null;
            try
            {
                long macAddress = 0;
                // The buffer length is passed in and written back by SendARP. Only the first six
                // bytes are used below in any case.
                int macAddressLength = 6;
                int destIP = IpToInt(ip);
                int retValue = SendARP(destIP, 0, ref macAddress, ref macAddressLength);
                if (retValue != 0) return null;
                // On a little-endian machine, the MAC bytes come out in wire order from the low
                // end of the long.
                byte[] macAddrBytes = BitConverter.GetBytes(macAddress);
                // Keeps the first six of the eight bytes, which is the length of a MAC address.
                Array.Resize(ref macAddrBytes, 6);
                rc = new PhysicalAddress(macAddrBytes);
            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            return rc;
        }

        private static int IpToInt(IPAddress IP)
        {
            int rc = 0;
            try
            {
                byte[] addr = IP.GetAddressBytes();
                rc = BitConverter.ToInt32(addr, 0);

            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                                        , Assembly.GetExecutingAssembly().ManifestModule.Name
                                                        , MethodBase.GetCurrentMethod().DeclaringType.Name
                                                        , MethodBase.GetCurrentMethod().Name
                                                        , ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            return rc;
        }


        public bool IsRunning()
        {
            bool rc = false;

            // True during port-1 idling or while a bind/accept pass holds a socket. It is false
            // between a failed pass and the next bind, including during the 2-second retry wait.
            if (mListenTo.Port == 1 || mListener != null)
            {
                rc = true;
            }

            return rc;
        }
        
        /// <summary>
        /// Stops the accept thread. Errors during shutdown are logged rather than thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Set first, so the exceptions that the close and abort below cause on the accept
                // thread are not logged as errors.
                mStop = true;
                // Closing the socket unblocks a pending Accept.
                if (mListener != null) mListener.Close();
                if (mThread != null && mThread.IsAlive)
                {
                    if (mThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                    {
                        // Wakes the thread if it is in one of the sleeps in Start, so the abort
                        // does not wait for the sleep to end.
                        mThread.Interrupt();
                    }
                    mThread.Abort();
                }
            }
            catch (System.Exception ex)
            {
                string msg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}"
                                            , Assembly.GetExecutingAssembly().ManifestModule.Name
                                            , MethodBase.GetCurrentMethod().DeclaringType.Name
                                            , MethodBase.GetCurrentMethod().Name
                                            , ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        #endregion /*** Methods ***/
    }
}
