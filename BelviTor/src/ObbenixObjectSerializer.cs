/*
 * Wraps Json.NET with fixed settings that turn objects, such as recognized invoices, into indented
 * JSON and back. Type names are written only where a value's runtime type differs from its
 * declared type, null properties are left out, and property names are camel-cased. The second
 * class carries the same settings in a public field that a caller can change or replace before
 * serializing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BelviTor
{
    public class ObbenixObjectSerializer
    {
        /// <summary>
        /// This is static, so every instance and every call share one settings object.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };


        public object Deserialize(string input, System.Type type)
        {
            return JsonConvert.DeserializeObject(input,type, _settings);
        }

        public T Deserialize<T>(string input)
        {
            // Same as the untyped overload with typeof(T), with the result cast to T.
            return (T)JsonConvert.DeserializeObject(input, typeof(T), _settings);
        }

        public string Serialize(object @object)
        {
            return JsonConvert.SerializeObject(@object, Formatting.Indented, _settings);
        }
    }

    public class ObbenixObjectCustomSerializer
    {
        /// <summary>
        /// Same defaults as ObbenixObjectSerializer but exposed per instance so callers can change
        /// them.
        /// </summary>
        public JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public object Deserialize(string input, System.Type type)
        {
            return JsonConvert.DeserializeObject(input, type, Settings);
        }


        public string Serialize(object @object)
        {
            return JsonConvert.SerializeObject(@object, Formatting.Indented, Settings);
        }
    }
}
