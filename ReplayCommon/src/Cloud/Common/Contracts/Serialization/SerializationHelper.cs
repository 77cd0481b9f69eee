/*
 * Turns a value into data contract XML text and back with DataContractSerializer. The serializer
 * is built from the given Type, not from the value, so the same type must be passed both ways.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Cloud.Common.Contracts.Serialization
{
    /// <summary>
    /// Turns data contracts into the XML text that the cloud services exchange, and back.
    /// </summary>
    public static class SerializationHelper
    {
        public static string SerializeToString(object value, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            var builder = new StringBuilder();
            // The XML declaration is left out, so the text starts at the root element.
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(type).WriteObject(writer, value);
            }

            return builder.ToString();
        }

        public static T DeserializeFromString<T>(string text)
        {
            return (T)DeserializeFromString(text, typeof(T));
        }

        public static object DeserializeFromString(string text, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // A null text is read as empty. The call then fails when the serializer reads the XML,
            // not with an ArgumentNullException from the StringReader.
            using (var reader = XmlReader.Create(new StringReader(text ?? string.Empty)))
            {
                return new DataContractSerializer(type).ReadObject(reader);
            }
        }
    }
}
