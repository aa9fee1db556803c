using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace PrestaConnect.Updater.Signing
{
    /// <summary>
    /// Serialisation JSON des manifestes et index. On passe par DataContractJsonSerializer : il est present
    /// dans tous les .NET Framework depuis 3.5, sans paquet NuGet, ce qui convient a un Updater autonome
    /// devant fonctionner sans internet ni assistance dans un dossier client.
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// Output is UTF-8, indented with two spaces. The writer does not own the stream, which is
        /// read after the writer is closed so that all output is flushed.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  "))
                {
                    serializer.WriteObject(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Malformed JSON or a type mismatch makes ReadObject throw; nothing is caught here.
        /// </summary>
        public static T Deserialize<T>(byte[] json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(json))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// The bytes carry no byte-order mark, so they are exactly the JSON text.
        /// </summary>
        public static byte[] ToBytes(string json)
        {
            return new UTF8Encoding(false).GetBytes(json);
        }
    }

    /// <summary>Fichier de signature lie a un paquet : algorithme, identifiant de cle, signature Base64.</summary>
    [DataContract]
    public class SignatureFile
    {
        /// <summary>
        /// Order fixes the member order in the JSON, so the same values always serialize to the
        /// same text.
        /// </summary>
        [DataMember(Order = 1)] public string Algorithm { get; set; }
        [DataMember(Order = 2)] public string KeyId { get; set; }
        [DataMember(Order = 3)] public string Signature { get; set; }
    }

    /// <summary>
    /// Outcome of checking a signature; Reason explains a refusal.
    /// </summary>
    public class SignatureCheck
    {
        public bool Valid { get; set; }
        public string KeyId { get; set; }
        public string Reason { get; set; }
    }
}
