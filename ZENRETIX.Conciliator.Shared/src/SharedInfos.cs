using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>The bindings every party of the relay uses, and the wire form of a session item.</summary>
    public static class SharedInfos
    {
        /// <summary>
        /// Mono runs no WCF security, so there the bindings have none; elsewhere they carry message security with
        /// certificate credentials: the certificates that the hosts and clients set (service and client
        /// certificate, PeerTrust validation, the DMZ certificate as endpoint identity) then take effect.
        /// </summary>
        private static readonly bool IsSecured = Type.GetType("Mono.Runtime") == null;

        /// <summary>
        /// net.tcp, with message security where the platform runs it. Messages carry relay buffers of up to
        /// bufferSize (2,048,000) and whole update files, so sizes and quotas are at their maximum. Timeouts
        /// are finite (Mono fails on TimeSpan.MaxValue); a session lives a day without a call, closing waits 5 s.
        /// </summary>
        public static Binding CreateBinding()
        {
            NetTcpBinding binding = new NetTcpBinding(IsSecured ? SecurityMode.Message : SecurityMode.None);
            if (IsSecured)
                binding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            SetQuotas(binding.ReaderQuotas);
            SetTimeouts(binding);
            return binding;
        }

        /// <summary>
        /// The HTTP form for networks that pass only a proxy: duplex over two HTTP connections, with message
        /// security as CreateBinding. Mono does not implement this binding; it serves Windows only.
        /// </summary>
        public static Binding CreateWSBinding()
        {
            WSDualHttpBinding binding = new WSDualHttpBinding(IsSecured ? WSDualHttpSecurityMode.Message : WSDualHttpSecurityMode.None);
            if (IsSecured)
                binding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.UseDefaultWebProxy = true;
            SetQuotas(binding.ReaderQuotas);
            SetTimeouts(binding);
            return binding;
        }

        private static void SetQuotas(XmlDictionaryReaderQuotas quotas)
        {
            quotas.MaxArrayLength = int.MaxValue;
            quotas.MaxBytesPerRead = int.MaxValue;
            quotas.MaxStringContentLength = int.MaxValue;
            quotas.MaxNameTableCharCount = int.MaxValue;
        }

        private static void SetTimeouts(Binding binding)
        {
            binding.OpenTimeout = TimeSpan.FromMinutes(1);
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromDays(1);
            binding.CloseTimeout = TimeSpan.FromSeconds(5);
        }

        /// <summary>The bytes that the GetSessionItemFor... operations return, from a session item.</summary>
        public static byte[] Serialize(ISessionItem sessionItem)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(SessionItem)).WriteObject(stream, sessionItem);
                return stream.ToArray();
            }
        }

        /// <summary>The session item back from the bytes of Serialize; null for no bytes.</summary>
        public static ISessionItem Deserialize(byte[] serialized)
        {
            if (serialized == null || serialized.Length == 0)
                return null;
            using (MemoryStream stream = new MemoryStream(serialized))
            {
                return (ISessionItem)new DataContractSerializer(typeof(SessionItem)).ReadObject(stream);
            }
        }
    }
}
