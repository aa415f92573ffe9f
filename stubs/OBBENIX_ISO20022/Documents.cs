// Stand-in for the OBBENIX_ISO20022 library, which this repository does not hold: only the members that
// SelviRel and Obbenix.Core call. A manager holds one parsed document; its type follows the XML namespace.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OBBENIX_ISO20022
{
    /// <summary>Swiss payment standards version; later versions compare greater.</summary>
    public enum SpecificationVersion
    {
        CHV3,
        CHV3_9
    }

    public abstract class DocumentManager
    {
        public XDocument Document { get; internal set; }
    }

    public abstract class XmlDocumentManager : DocumentManager
    {
        private static readonly Regex MessageName = new Regex(@"(camt|pain)\.(\d{3})\.001\.\d{2}");

        /// <summary>
        /// The manager for the document's message (camt.053, camt.054, pain.001, pain.002, pain.008, taken from the
        /// root element's namespace), or null for text that is no XML or a message of another kind.
        /// </summary>
        public static XmlDocumentManager CreateXmlDocumentManager(string xml)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
            var match = MessageName.Match(document.Root.Name.NamespaceName);
            XmlDocumentManager manager;
            switch (match.Success ? match.Groups[1].Value + "." + match.Groups[2].Value : null)
            {
                case "camt.053": manager = new camt_053_001Manager(); break;
                case "camt.054": manager = new camt_054_001Manager(); break;
                case "pain.001": manager = new pain_001_001Manager(); break;
                case "pain.002": manager = new pain_002_001Manager(); break;
                case "pain.008": manager = new pain_008_001Manager(); break;
                default: return null;
            }
            manager.Document = document;
            return manager;
        }
    }

    public class camt_053_001Manager : XmlDocumentManager { }
    public class camt_054_001Manager : XmlDocumentManager { }
    public class pain_001_001Manager : XmlDocumentManager { }
    public class pain_002_001Manager : XmlDocumentManager { }
    public class pain_008_001Manager : XmlDocumentManager { }

    public static class XmlSplitterHelper
    {
        /// <summary>
        /// Splits text that holds several XML documents one after another at each XML declaration; text without one
        /// is a single document.
        /// </summary>
        public static string[] SplitXml(string text)
        {
            return Regex.Split(text, @"(?=<\?xml)").Where(s => s.Trim().Length > 0).ToArray();
        }
    }
}
