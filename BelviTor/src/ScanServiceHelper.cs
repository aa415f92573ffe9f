using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace BelviTor
{
    public static class ScanServiceHelper
    {
        public static string GetTordaVoMutex(string id)
        {
            // An empty or null id gives the bare name; any other id is appended after an
            // underscore, e.g. "7" gives "TordaVoMutex_7".
            return "TordaVoMutex" + (string.IsNullOrEmpty(id) ? "" : "_" + id);
        }

        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// The NetTcp port used off Windows: BELVITOR_PORT, else 8731.
        /// </summary>
        public static int Port { get; } = int.TryParse(Environment.GetEnvironmentVariable("BELVITOR_PORT"), out var port) ? port : 8731;

        // Named pipes do not work under Mono, so off Windows the same service listens on NetTcp
        // without security at localhost.
        public static string GetAddress(string id)
        {
            return (IsWindows ? "net.pipe://localhost/BelviTor" : "net.tcp://localhost:" + Port + "/BelviTor") + (string.IsNullOrEmpty(id) ? "" : "/" + id);
        }

        public static Binding CreateBinding()
        {
            if (IsWindows)
            {
                return new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
                {
                    ReceiveTimeout = TimeSpan.MaxValue,
                    MaxReceivedMessageSize = int.MaxValue
                };
            }
            return new NetTcpBinding(SecurityMode.None)
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };
        }
    }
}
