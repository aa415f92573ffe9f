/*
 * Holds the details of one client-to-target session as a serializable record: the client's
 * identity and role, the target's endpoint, the start time and running send/receive byte totals.
 * Either constructor stamps the start time with the local clock and sets both counters to zero.
 * The counters then grow through AddSend and AddReceive. Clone builds a fresh record from the
 * identity and endpoint values only.
 */
using System;
using System.Runtime.Serialization;

using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>
    /// Only the properties marked DataMember are serialized. DataContractSerializer creates
    /// instances without running a constructor or field initializer, so a deserialized item takes
    /// its start time and counters from the stream, not from DateTime.Now or zero.
    /// </summary>
    [DataContract]
    public class SessionItem : ISessionItem
    {
        #region Fields
        private Guid mSocketGuid;
        private string mSessionID;
        private string mClientUser;
        private string mClientIP;
        private string mClientMachine;
        private string mClientID;
        private string mClientName;
        private string mClientThumb;
        private string mRoleName;
        private string mTargetID;
        private string mTargetName;
        private string mTargetIP;
        private string mTargetPort;
        /// <summary>
        /// Local wall-clock time at construction. Clone does not copy it.
        /// </summary>
        private DateTime mConnectionStart;
        /// <summary>
        /// Running byte totals, raised by AddSend and AddReceive and otherwise changed only through
        /// the property setters.
        /// </summary>
        private long mSendBytes = 0;
        private long mReceiveBytes = 0;
        #endregion

        #region Constructors
        /// <summary>
        /// The short form sets no value for ClientIP, ClientUser, ClientMachine or TargetName, so
        /// they stay null until their setters are called.
        /// </summary>
        public SessionItem(string sessionID, string clientID, string clientName, string clientThumb, string roleName, string targetID, string targetIP, string targetPort)
        {
            // A failure here is logged through UtilityLayer.Logging and not rethrown, so the
            // caller still gets an object whose unassigned fields keep their defaults. Clone,
            // AddSend and AddReceive instead wrap the error and throw.
            try
            {
                mSocketGuid = new Guid();
                mSessionID = sessionID;

                mClientID = clientID;
                mClientName = clientName;
                mClientThumb = clientThumb;
                mRoleName = roleName;

                mTargetID = targetID;
                mTargetIP = targetIP;
                mTargetPort = targetPort;

                // The start time comes from the clock, not from a parameter, so every new
                // instance, clones included, starts its own timing.
                mConnectionStart = DateTime.Now;
                mSendBytes = 0;
                mReceiveBytes = 0;
            }
            catch (Exception ex)
            {
                string errorMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorMsg);
            }
        }
        /// <summary>
        /// The full form takes every identity and endpoint value. Clone relies on it, so a new
        /// property must be added here to survive cloning.
        /// </summary>
        public SessionItem(Guid socketGuid, string sessionID, string clientIP, string clientUser, string clientMachine, string clientID, string clientName, string clientThumb, string roleName, string targetID, string targetName, string targetIP, string targetPort) 
        {
            try
            {
                mSocketGuid = socketGuid;
                mSessionID = sessionID;
                mClientIP = clientIP;
                mClientUser = clientUser;
                mClientMachine = clientMachine;

                mClientID = clientID;
                mClientName = clientName;
                mClientThumb = clientThumb;
                mRoleName = roleName;

                mTargetID = targetID;
                mTargetName = targetName;
                mTargetIP = targetIP;
                mTargetPort = targetPort;

                mConnectionStart = DateTime.Now;
                mSendBytes = 0;
                mReceiveBytes = 0;
            }
            catch (Exception ex)
            {
                string errorMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorMsg);
            }
        }
        #endregion

        #region Properties
        [DataMember]
        public Guid SocketGuid
        {
            get { return mSocketGuid; }
            set { mSocketGuid = value; }
        }

        [DataMember]
        public string SessionID
        {
            get { return mSessionID; }
            set { mSessionID = value; }
        }

        [DataMember]
        public string ClientUser
        {
            get { return mClientUser; }
            set { mClientUser = value; }
        }

        [DataMember]
        public string ClientMachine
        {
            get { return mClientMachine; }
            set { mClientMachine = value; }
        } 

        [DataMember]
        public string ClientIP
        {
            get { return mClientIP; }
            set { mClientIP = value; }
        }
        [DataMember]
        public string ClientID
        {
            get { return mClientID; }
            set { mClientID = value; }
        }
        [DataMember]
        public string ClientName
        {
            get { return mClientName; }
            set { mClientName = value; }
        }
        [DataMember]
        public string ClientThumb
        {
            get { return mClientThumb; }
            set { mClientThumb = value; }
        }
        [DataMember]
        public string RoleName
        {
            get { return mRoleName; }
            set { mRoleName = value; }
        }
        [DataMember]
        public string TargetID
        {
            get { return mTargetID; }
            set { mTargetID = value; }
        }
        [DataMember]
        public string TargetName
        {
            get { return mTargetName; }
            set { mTargetName = value; }
        }
        [DataMember]
        public string TargetIP
        {
            get { return mTargetIP; }
            set { mTargetIP = value; }
        }
        [DataMember]
        public string TargetPort
        {
            get { return mTargetPort; }
            set { mTargetPort = value; }
        }
        [DataMember]
        public DateTime ConnectionStart
        {
            get { return mConnectionStart; }
            set { mConnectionStart = value; }
        }
        [DataMember]
        public long SendBytes
        {
            get { return mSendBytes; }
            set { mSendBytes = value; }
        }
        [DataMember]
        public long ReceiveBytes
        {
            get { return mReceiveBytes; }
            set { mReceiveBytes = value; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The copy carries only the thirteen values passed to the full constructor.
        /// ConnectionStart becomes the time of cloning, and both counters restart at zero. For
        /// example, a session with SendBytes 5000 clones to one with SendBytes 0 and a later start
        /// time.
        /// </summary>
        public SessionItem Clone()
        {
            SessionItem resultSI = null;

            try
            {
                resultSI = new SessionItem(this.SocketGuid, this.SessionID, this.ClientIP, this.ClientUser, this.ClientMachine, this.ClientID, this.ClientName, this.ClientThumb, this.RoleName, this.TargetID, this.TargetName, this.TargetIP, this.TargetPort);
            }
            catch (Exception ex)
            {
                string errorMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                // The message names the assembly module, class and method, and the original
                // exception is kept as the inner exception.
                throw new Exception(errorMsg, ex);
            }

            return resultSI;
        }

        /// <summary>
        /// Adds the argument to the send total as given. A negative value lowers it: 100 followed
        /// by AddSend(-30) leaves 70.
        /// </summary>
        public void AddSend(long send)
        {
            try
            {
                mSendBytes += send;
            }
            catch (Exception ex)
            {
                string errorMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }
        /// <summary>
        /// Mirrors AddSend for the receive total. Each call adds its argument, so calling it twice
        /// with 512 raises ReceiveBytes by 1024.
        /// </summary>
        public void AddReceive(long receive)
        {
            try
            {
                mReceiveBytes += receive;
            }
            catch (Exception ex)
            {
                string errorMsg = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

        #endregion
    }
}
