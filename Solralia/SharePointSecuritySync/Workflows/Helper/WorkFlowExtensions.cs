/*
 * Turns any object into JSON text and back with DataContractJsonSerializer, using the simple
 * dictionary format. Serialize uses obj's runtime type, so a null obj throws at GetType;
 * Deserialize uses the requested T.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Solralia.SharePointSecuritySync.Workflows.Helper
{
    public static class WorkFlowExtensions
    {
        public static string Serialize<T>(this T obj)
        {
            var serializer = new DataContractJsonSerializer(obj.GetType(),
            new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                // Rewinds after writing; otherwise the reader starts at the end and returns an
                // empty string.
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static T Deserialize<T>(this string str) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T),
            new DataContractJsonSerializerSettings()
            {
                UseSimpleDictionaryFormat = true
            });

            // Encoding.Unicode gives UTF-16 bytes, and the serializer detects that encoding from
            // the byte pattern.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(str)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
