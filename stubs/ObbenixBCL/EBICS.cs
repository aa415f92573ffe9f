// Stand-in for the EBICS client of the ObbenixBCL library, which this repository does not hold. It sends each
// order as plain XML over HTTP to the bank at EBICSBankSettings.URL (no EBICS signatures, encryption or segments)
// and returns what the bank answers; see stubs/EbicsBank for the other side.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using ObbenixBCL.EBICS.Messages;

namespace ObbenixBCL.EBICS
{
    public enum EBICSVersions
    {
        Version_24 = 24,
        Version_25 = 25
    }

    /// <summary>
    /// The bank's address and the subscriber; user keys are RSA key XML, made when INI and HIA first need them.
    /// </summary>
    public class EBICSBankSettings
    {
        public string URL { get; set; }
        public string HostID { get; set; }
        public string PartnerID { get; set; }
        public string UserID { get; set; }
        public EBICSVersions Version { get; set; } = EBICSVersions.Version_25;
        public string SignatureKey { get; set; }
        public string AuthenticationKey { get; set; }
        public string EncryptionKey { get; set; }
        /// <summary>The bank's public keys, filled in by HPB.</summary>
        public string BankAuthenticationKey { get; set; }
        public string BankEncryptionKey { get; set; }
    }

    /// <summary>Service of a BTD/BTU order (EBICS 2.5 and later).</summary>
    public class ServiceParams
    {
        public ServiceParams()
        {
        }

        public ServiceParams(string serviceName, string scope, string serviceOption, string msgName, string msgVersion, string container)
        {
            ServiceName = serviceName;
            Scope = scope;
            ServiceOption = serviceOption;
            MsgName = msgName;
            MsgVersion = msgVersion;
            Container = container;
        }

        public string ServiceName { get; set; }
        public string Scope { get; set; }
        public string ServiceOption { get; set; }
        public string MsgName { get; set; }
        public string MsgVersion { get; set; }
        public string Container { get; set; }
    }

    /// <summary>Order parameters, as the attributes that the request carries.</summary>
    public abstract class EbicsParameters
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        protected void SetDates(DateTime from, DateTime to)
        {
            Values["DateFrom"] = from.ToString("yyyy-MM-dd");
            Values["DateTo"] = to.ToString("yyyy-MM-dd");
        }

        protected void SetService(ServiceParams service)
        {
            Values["ServiceName"] = service.ServiceName;
            Values["Scope"] = service.Scope;
            Values["ServiceOption"] = service.ServiceOption;
            Values["MsgName"] = service.MsgName;
            Values["MsgVersion"] = service.MsgVersion;
            Values["Container"] = service.Container;
        }
    }

    public class EbicsStandartParameters : EbicsParameters
    {
        public EbicsStandartParameters()
        {
        }

        public EbicsStandartParameters(DateTime from, DateTime to)
        {
            SetDates(from, to);
        }
    }

    public class EbicsGenericParameters : EbicsParameters
    {
    }

    public class BTDOrderParameters : EbicsParameters
    {
        public BTDOrderParameters(ServiceParams service)
        {
            SetService(service);
        }

        public BTDOrderParameters(ServiceParams service, DateTime from, DateTime to) : this(service)
        {
            SetDates(from, to);
        }
    }

    public class BTUOrderParameters : EbicsParameters
    {
        public BTUOrderParameters(ServiceParams service)
        {
            SetService(service);
        }
    }

    /// <summary>Order data; compressed data travels deflated.</summary>
    public class EbicsData
    {
        private readonly Encoding _encoding;

        public EbicsData(string text, Encoding encoding, bool compress)
        {
            _encoding = encoding;
            Data = encoding.GetBytes(text);
            Compressed = compress;
        }

        internal EbicsData(byte[] data)
        {
            _encoding = Encoding.UTF8;
            Data = data;
        }

        public byte[] Data { get; }
        public bool Compressed { get; }

        /// <summary>Text of the bytes from start; length -1 reads to the end.</summary>
        public string GetString(int start, int length)
        {
            int available = Math.Max(0, Data.Length - start);
            return _encoding.GetString(Data, start, length < 0 ? available : Math.Min(length, available));
        }
    }

    public class EbicsReturnCode
    {
        public EbicsReturnCode(string code, string text)
        {
            Code = code;
            Text = text;
        }

        public string Code { get; }
        public string Text { get; }
        public bool OK => Code == "000000";
    }

    public class EbicsResponse
    {
        /// <summary>Null when the bank could not be reached and the order was sent without throwing.</summary>
        public EbicsReturnCode ReturnCode { get; set; }
        /// <summary>True when the bank carried the order out.</summary>
        public bool Commited { get; set; }
        public EbicsData ResponseData { get; set; }
    }

    public class EbicsOrder
    {
        protected EbicsOrder(string orderType, EBICSBankSettings settings, bool isUpload, EbicsParameters parameters)
        {
            OrderType = orderType;
            Settings = settings;
            IsUpload = isUpload;
            Parameters = parameters ?? new EbicsGenericParameters();
        }

        public string OrderType { get; }
        public bool IsUpload { get; }
        public EbicsData OrderData { get; set; }
        protected EBICSBankSettings Settings { get; }
        internal EbicsParameters Parameters { get; }

        /// <summary>Called with the bank's positive answer.</summary>
        internal virtual void Completed(EbicsResponse response)
        {
        }

        protected static string PublicKey(string keyXml)
        {
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(keyXml);
                return rsa.ToXmlString(false);
            }
        }

        protected static string NewKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                return rsa.ToXmlString(true);
        }
    }

    public class EbicsDownloadOrder : EbicsOrder
    {
        public EbicsDownloadOrder(string orderType, EBICSBankSettings settings, EbicsParameters parameters)
            : base(orderType, settings, false, parameters)
        {
        }
    }

    public class EbicsUploadOrder : EbicsOrder
    {
        public EbicsUploadOrder(string orderType, EBICSBankSettings settings, EbicsParameters parameters)
            : base(orderType, settings, true, parameters)
        {
        }
    }

    public class EbicsOrderFDL : EbicsDownloadOrder
    {
        public EbicsOrderFDL(EBICSBankSettings settings, DateTime from, DateTime to, string fileFormat)
            : base("FDL", settings, new EbicsStandartParameters(from, to))
        {
            Parameters.Values["FileFormat"] = fileFormat;
        }
    }

    public class EbicsOrderFUL : EbicsUploadOrder
    {
        public EbicsOrderFUL(EBICSBankSettings settings, string fileFormat)
            : base("FUL", settings, new EbicsGenericParameters())
        {
            Parameters.Values["FileFormat"] = fileFormat;
        }
    }

    public class EbicsOrderBTD : EbicsDownloadOrder
    {
        public EbicsOrderBTD(EBICSBankSettings settings, BTDOrderParameters parameters) : base("BTD", settings, parameters)
        {
        }
    }

    public class EbicsOrderBTU : EbicsUploadOrder
    {
        public EbicsOrderBTU(EBICSBankSettings settings, BTUOrderParameters parameters) : base("BTU", settings, parameters)
        {
        }
    }

    /// <summary>Sends the public signature key; makes the user's keys first if there are none.</summary>
    public class EbicsOrderINI : EbicsUploadOrder
    {
        public EbicsOrderINI(EBICSBankSettings settings) : base("INI", settings, null)
        {
            settings.SignatureKey = settings.SignatureKey ?? NewKey();
            OrderData = new EbicsData(new XElement("SignaturePubKeyOrderData",
                new XElement("SignaturePubKey", PublicKey(settings.SignatureKey))).ToString(), Encoding.UTF8, true);
        }
    }

    /// <summary>Sends the public authentication and encryption keys.</summary>
    public class EbicsOrderHIA : EbicsUploadOrder
    {
        public EbicsOrderHIA(EBICSBankSettings settings) : base("HIA", settings, null)
        {
            settings.AuthenticationKey = settings.AuthenticationKey ?? NewKey();
            settings.EncryptionKey = settings.EncryptionKey ?? NewKey();
            OrderData = new EbicsData(new XElement("HIARequestOrderData",
                new XElement("AuthenticationPubKey", PublicKey(settings.AuthenticationKey)),
                new XElement("EncryptionPubKey", PublicKey(settings.EncryptionKey))).ToString(), Encoding.UTF8, true);
        }
    }

    /// <summary>Fetches the bank's public keys into the settings.</summary>
    public class EbicsOrderHPB : EbicsDownloadOrder
    {
        public EbicsOrderHPB(EBICSBankSettings settings) : base("HPB", settings, null)
        {
        }

        internal override void Completed(EbicsResponse response)
        {
            var keys = XElement.Parse(response.ResponseData.GetString(0, -1));
            Settings.BankAuthenticationKey = (string)keys.Element("AuthenticationPubKey");
            Settings.BankEncryptionKey = (string)keys.Element("EncryptionPubKey");
        }
    }

    public class EBICSClient
    {
        private readonly HttpClient _http;

        /// <summary>A null proxy connects to the bank directly.</summary>
        public EBICSClient(EBICSBankSettings settings, IWebProxy proxy)
        {
            ServerSettings = settings;
            _http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
        }

        public EBICSBankSettings ServerSettings { get; }

        /// <summary>
        /// Sends the order and returns the bank's answer. When the bank cannot be reached, this throws if
        /// throwOnTransportError is set, else it returns a response without a return code.
        /// </summary>
        public async Task<EbicsResponse> SendOrderAsync(EbicsOrder order, bool throwOnTransportError)
        {
            var settings = ServerSettings;
            var request = new XElement("ebicsRequest",
                new XAttribute("Version", settings.Version < EBICSVersions.Version_25 ? "H003" : "H004"),
                new XAttribute("HostID", settings.HostID ?? ""),
                new XAttribute("PartnerID", settings.PartnerID ?? ""),
                new XAttribute("UserID", settings.UserID ?? ""),
                new XAttribute("OrderType", order.OrderType),
                order.Parameters.Values.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => new XAttribute(v.Key, v.Value)));
            if (order.OrderData != null)
            {
                byte[] data = order.OrderData.Data;
                if (order.OrderData.Compressed)
                {
                    var packed = new MemoryStream();
                    using (var deflate = new DeflateStream(packed, CompressionMode.Compress))
                        deflate.Write(data, 0, data.Length);
                    data = packed.ToArray();
                }
                request.Add(new XElement("OrderData", new XAttribute("Compressed", order.OrderData.Compressed), Convert.ToBase64String(data)));
            }
            XElement answer;
            try
            {
                answer = XElement.Parse(await PostAsync(request.ToString()));
            }
            catch (HttpRequestException) when (!throwOnTransportError)
            {
                return new EbicsResponse();
            }
            var response = new EbicsResponse
            {
                ReturnCode = new EbicsReturnCode((string)answer.Attribute("ReturnCode"), (string)answer.Attribute("ReportText"))
            };
            var orderData = answer.Element("OrderData");
            if (orderData != null)
                response.ResponseData = new EbicsData(Convert.FromBase64String(orderData.Value));
            response.Commited = response.ReturnCode.OK;
            if (response.Commited)
                order.Completed(response);
            return response;
        }

        /// <summary>Asks the bank which EBICS versions it speaks.</summary>
        public async Task<ebicsHEVResponse> SendHEVAsync()
        {
            var request = new XElement(XName.Get("ebicsHEVRequest", ebicsHEVResponse.Namespace),
                new XElement(XName.Get("HostID", ebicsHEVResponse.Namespace), ServerSettings.HostID));
            using (var reader = new StringReader(await PostAsync(request.ToString())))
                return (ebicsHEVResponse)new XmlSerializer(typeof(ebicsHEVResponse)).Deserialize(reader);
        }

        private async Task<string> PostAsync(string xml)
        {
            using (var answer = await _http.PostAsync(ServerSettings.URL, new StringContent(xml, Encoding.UTF8, "text/xml")))
            {
                answer.EnsureSuccessStatusCode();
                return await answer.Content.ReadAsStringAsync();
            }
        }
    }
}

namespace ObbenixBCL.EBICS.Messages
{
    [XmlRoot("ebicsHEVResponse", Namespace = Namespace)]
    public class ebicsHEVResponse
    {
        public const string Namespace = "http://www.ebics.org/H000";

        [XmlElement("VersionNumber")]
        public VersionNumberType[] VersionNumber { get; set; }

        public class VersionNumberType
        {
            [XmlAttribute]
            public string ProtocolVersion { get; set; }

            [XmlText]
            public string Value { get; set; }
        }
    }
}
