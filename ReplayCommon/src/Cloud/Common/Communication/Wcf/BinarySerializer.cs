/*
 * Pairs DataContractSerializer with binary XML, so Deserialize<T> reads back what Serialize<T>
 * wrote for the same T.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Cloud.Common.Communication.Wcf
{
    /// <summary>
    /// Turns data contracts into the compact binary XML form that travels to the cloud, and back.
    /// </summary>
    public static class BinarySerializer
    {
        public static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                // Disposing the writer before ToArray flushes its buffered output; reading the
                // stream earlier could miss bytes.
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(writer, value);
                }

                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] data)
        {
            // Max quotas lift the reader's limits on size and depth, so large payloads are read
            // rather than rejected.
            using (var stream = new MemoryStream(data))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }
}
