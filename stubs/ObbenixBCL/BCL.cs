// Stand-in for the ObbenixBCL library, which this repository does not hold: its log and its settings serializer.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ObbenixBCL
{
    /// <summary>The library's log; it writes to the trace listeners.</summary>
    public class BCLogger
    {
        public static readonly BCLogger Logger = new BCLogger();

        public void LogInfo(string message, params object[] args)
        {
            Trace.WriteLine(args.Length == 0 ? message : string.Format(message, args), "BCL");
        }
    }

    /// <summary>
    /// Settings as XML whose root names their type, so that Deserialize gives back the same concrete class.
    /// </summary>
    public class CustomSerializer
    {
        public string Serialize(object value)
        {
            var type = value.GetType();
            var writer = new StringWriter();
            new XmlSerializer(type).Serialize(writer, value);
            var document = XDocument.Parse(writer.ToString());
            document.Root.Add(new XAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name));
            return document.ToString();
        }

        public object Deserialize(string text)
        {
            var document = XDocument.Parse(text);
            var type = Type.GetType((string)document.Root.Attribute("Type"), true);
            document.Root.Attribute("Type").Remove();
            using (var reader = document.CreateReader())
                return new XmlSerializer(type).Deserialize(reader);
        }
    }
}
