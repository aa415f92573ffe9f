using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ObbenixBCL.EBICS;

namespace SelviRel.Tests
{
    /// <summary>A stand-in bank on a free local port, with its own folder.</summary>
    public sealed class Bank : IDisposable
    {
        private readonly EbicsBank.EbicsBank _bank;

        public Bank()
        {
            Folder = Path.Combine(Path.GetTempPath(), "selvirel-" + Guid.NewGuid().ToString("N"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/ebics/";
            _bank = new EbicsBank.EbicsBank(Folder, Url, "TESTHOST");
            _bank.Start();
        }

        public string Folder { get; }
        public string Url { get; }

        public EBICSServerSettings Settings(EBICSVersions version = EBICSVersions.Version_25)
        {
            return new EBICSServerSettings { URL = Url, HostID = "TESTHOST", PartnerID = "P1", UserID = "U1", Version = version };
        }

        public EBICSServerManager Connect(EBICSServerSettings settings, PublicSettings publicSettings = null)
        {
            var manager = (EBICSServerManager)settings.CreateManager();
            manager.Connect(settings, publicSettings ?? new PublicSettings());
            return manager;
        }

        /// <summary>Puts a file for download, dated by its last-write time.</summary>
        public void Put(string message, string name, string content, DateTime date)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, message)).FullName, name);
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, date);
        }

        public static string Doc(string ns, string msgId)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Document xmlns=\"" + ns + "\"><GrpHdr><MsgId>" + msgId + "</MsgId></GrpHdr></Document>\n";
        }

        public void Dispose()
        {
            _bank.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
