// Stand-in for a bank's EBICS server, answering the plain-XML orders of the EBICS client in stubs/ObbenixBCL (no
// signatures, encryption or segments). Serves for download the files in <folder>/<message>/ (e.g. camt.053) whose
// last-write date lies in the asked range, keeps uploads there, keeps the subscribers' INI and HIA keys, hands out
// its own keys (HPB) and refuses what it can't serve with an EBICS return code, as well as a BTD/BTU order whose
// service name is not the one of its message.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace EbicsBank
{
    public class EbicsBank : IDisposable
    {
        private static readonly XNamespace H000 = "http://www.ebics.org/H000";
        // Order types that carry one message each, as the Swiss banks use them.
        private static readonly Dictionary<string, string> OrderTypes = new Dictionary<string, string>
        {
            { "Z53", "camt.053" }, { "Z54", "camt.054" }, { "Z01", "pain.002" }, { "XE2", "pain.001" }, { "XE3", "pain.008" }
        };
        private static readonly string[] Uploads = { "BTU", "FUL", "XE2", "XE3" };
        // Service names of the BTD/BTU orders (EBICS 2.5 and later), as the Swiss banks use them.
        private static readonly Dictionary<string, string> Services = new Dictionary<string, string>
        {
            { "camt.053", "EOP" }, { "camt.054", "REP" }, { "pain.002", "PSR" }, { "pain.001", "MCT" }, { "pain.008", "SDD" }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly string _hostId;

        public EbicsBank(string folder, string urlPrefix, string hostId)
        {
            _folder = folder;
            _hostId = hostId;
            _listener.Prefixes.Add(urlPrefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: EbicsBank.exe <folder> [url prefix, default http://127.0.0.1:46080/ebics/] [host ID, default STANDIN]");
                return;
            }
            var bank = new EbicsBank(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:46080/ebics/", args.Length > 2 ? args[2] : "STANDIN");
            bank.Start();
            Console.WriteLine("EBICS bank stand-in listening; folder " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "subscribers"));
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var ignored = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            string answer;
            try
            {
                XElement request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = XElement.Parse(reader.ReadToEnd());
                answer = (request.Name == H000 + "ebicsHEVRequest" ? Versions(request) : Order(request)).ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("bad request: " + ex.Message);
                context.Response.StatusCode = 400;
                answer = ex.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement Versions(XElement request)
        {
            bool known = (string)request.Element(H000 + "HostID") == _hostId;
            return new XElement(H000 + "ebicsHEVResponse",
                new XElement(H000 + "SystemReturnCode",
                    new XElement(H000 + "ReturnCode", known ? "000000" : "091011"),
                    new XElement(H000 + "ReportText", known ? "[EBICS_OK] OK" : "[EBICS_INVALID_HOST_ID] Invalid host ID")),
                known ? new[] { new[] { "H003", "02.40" }, new[] { "H004", "02.50" }, new[] { "H005", "03.00" } }
                    .Select(v => new XElement(H000 + "VersionNumber", new XAttribute("ProtocolVersion", v[0]), v[1])) : null);
        }

        private XElement Order(XElement request)
        {
            string orderType = (string)request.Attribute("OrderType");
            string subscriber = Path.Combine(_folder, "subscribers", request.Attribute("PartnerID").Value + "." + request.Attribute("UserID").Value);
            string message = (string)request.Attribute("MsgName") ?? (string)request.Attribute("FileFormat");
            if (message == null)
                OrderTypes.TryGetValue(orderType, out message);
            var data = request.Element("OrderData");
            byte[] orderData = data == null ? null : Convert.FromBase64String(data.Value);
            if (orderData != null && (bool)data.Attribute("Compressed"))
                using (var inflate = new DeflateStream(new MemoryStream(orderData), CompressionMode.Decompress))
                using (var plain = new MemoryStream())
                {
                    inflate.CopyTo(plain);
                    orderData = plain.ToArray();
                }

            XElement answer;
            if ((string)request.Attribute("HostID") != _hostId)
                answer = Refuse("091011", "[EBICS_INVALID_HOST_ID] Invalid host ID");
            else if (orderType == "INI" || orderType == "HIA")
            {
                File.WriteAllBytes(subscriber + "." + orderType + ".xml", orderData);
                answer = Done(null);
            }
            else if (orderType == "HPB")
                answer = File.Exists(subscriber + ".INI.xml") && File.Exists(subscriber + ".HIA.xml")
                    ? Done(Encoding.UTF8.GetBytes(BankKeys().ToString()))
                    : Refuse("091002", "[EBICS_INVALID_USER_OR_USER_STATE] INI and HIA are missing");
            else if (message == null)
                answer = Refuse("091005", "[EBICS_INVALID_ORDER_TYPE] Unsupported order type");
            else if ((string)request.Attribute("ServiceName") is string service && Services.TryGetValue(message, out string expected) && service != expected)
                answer = Refuse("091112", "[EBICS_INVALID_ORDER_PARAMS] Service " + service + " does not carry " + message);
            else if (Uploads.Contains(orderType))
                answer = Upload(request, message, orderData);
            else
                answer = Download(request, message);
            Console.WriteLine("{0} {1} {2}..{3}: {4}", orderType, message, (string)request.Attribute("DateFrom"),
                (string)request.Attribute("DateTo"), answer.Attribute("ReportText").Value);
            return answer;
        }

        /// <summary>Keeps a document whose namespace names the declared message (and version, where given).</summary>
        private XElement Upload(XElement request, string message, byte[] orderData)
        {
            string expected = message + ((string)request.Attribute("MsgVersion") is string version ? ".001." + version : "");
            string ns;
            try
            {
                ns = XDocument.Load(new MemoryStream(orderData)).Root.Name.NamespaceName;
            }
            catch (Exception)
            {
                ns = "";
            }
            if (!ns.Contains(expected))
                return Refuse("090004", "[EBICS_INVALID_ORDER_DATA_FORMAT] The order data is no " + expected);
            var folder = Directory.CreateDirectory(Path.Combine(_folder, message)).FullName;
            File.WriteAllBytes(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml"), orderData);
            return Done(null);
        }

        /// <summary>The message's files of the date range, zipped when the container is ZIP, else one after another.</summary>
        private XElement Download(XElement request, string message)
        {
            var from = (DateTime?)request.Attribute("DateFrom") ?? DateTime.MinValue;
            var to = (DateTime?)request.Attribute("DateTo") ?? DateTime.MaxValue;
            var folder = Path.Combine(_folder, message);
            var files = Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(f => File.GetLastWriteTime(f).Date >= from && File.GetLastWriteTime(f).Date <= to).OrderBy(f => f).ToList()
                : new List<string>();
            if (files.Count == 0)
                return Refuse("090005", "[EBICS_NO_DOWNLOAD_DATA_AVAILABLE] No data");
            var result = new MemoryStream();
            if ((string)request.Attribute("Container") == "ZIP")
                using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true))
                    foreach (var file in files)
                        using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                        using (var content = File.OpenRead(file))
                            content.CopyTo(entry);
            else
                foreach (var file in files)
                    using (var content = File.OpenRead(file))
                        content.CopyTo(result);
            return Done(result.ToArray());
        }

        /// <summary>The bank's public keys; the key pairs are made once and kept in the folder.</summary>
        private XElement BankKeys()
        {
            var path = Path.Combine(_folder, "bank-keys.xml");
            lock (OrderTypes)
                if (!File.Exists(path))
                    new XElement("BankKeys", new XElement("AuthenticationKey", NewKey()), new XElement("EncryptionKey", NewKey())).Save(path);
            var keys = XElement.Load(path);
            return new XElement("HPBResponseOrderData",
                new XElement("AuthenticationPubKey", PublicKey((string)keys.Element("AuthenticationKey"))),
                new XElement("EncryptionPubKey", PublicKey((string)keys.Element("EncryptionKey"))));
        }

        private static string NewKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                return rsa.ToXmlString(true);
        }

        private static string PublicKey(string keyXml)
        {
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(keyXml);
                return rsa.ToXmlString(false);
            }
        }

        private static XElement Done(byte[] orderData)
        {
            return new XElement("ebicsResponse", new XAttribute("ReturnCode", "000000"), new XAttribute("ReportText", "[EBICS_OK] OK"),
                orderData == null ? null : new XElement("OrderData", Convert.ToBase64String(orderData)));
        }

        private static XElement Refuse(string code, string text)
        {
            return new XElement("ebicsResponse", new XAttribute("ReturnCode", code), new XAttribute("ReportText", text));
        }
    }
}
