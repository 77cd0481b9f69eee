/*
 * Turns property collector results into plain values. ToDictionary flattens an ObjectContent into
 * a name-to-value map, Get reads one entry, and the As converters normalise each value whether it
 * arrives already typed or as XML nodes. None of them throws on missing or unreadable input; they
 * fall back to null, false, 0 or an empty array instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Reads the values of properties that the property collector returns. Values of types the client knows come
    /// back as those types; values of other types (enumerations of the API, for example) as the XML nodes of the
    /// value, whose text is the value.
    /// </summary>
    public static class VimPropertyValues
    {
        public static IDictionary<string, object> ToDictionary(ObjectContent content)
        {
            // Names match by exact, case-sensitive comparison, and a repeated name overwrites the
            // earlier value rather than throwing.
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            if (content != null && content.propSet != null)
            {
                foreach (var property in content.propSet)
                {
                    result[property.name] = property.val;
                }
            }

            return result;
        }

        public static object Get(IDictionary<string, object> properties, string name)
        {
            object value;
            // A null map, a missing name and a null value all give null.
            return properties != null && properties.TryGetValue(name, out value) ? value : null;
        }

        public static string AsString(object value)
        {
            if (value == null)
            {
                return null;
            }

            var nodes = value as XmlNode[];
            if (nodes != null)
            {
                // The node array can mix the value's text with attributes such as its type, so
                // only text and CDATA nodes are joined: a type attribute plus the text "vm-42"
                // gives "vm-42".
                return string.Concat(nodes.Where(n => n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA).Select(n => n.Value));
            }

            var node = value as XmlNode;
            if (node != null)
            {
                return node.InnerText;
            }

            var mor = value as ManagedObjectReference;
            if (mor != null)
            {
                return mor.Value;
            }

            // Invariant culture keeps a number like 1.5 as "1.5" whatever the thread culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool AsBool(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }

            bool result;
            // Only "true" or "false" in any letter case parse; null, "1" or other text gives
            // false.
            return bool.TryParse(AsString(value), out result) && result;
        }

        public static long AsLong(object value)
        {
            if (value is long)
            {
                return (long)value;
            }

            // Unboxing needs the exact type, so int is checked apart from long. Other numeric
            // types go through the string, where "1.5" fails and gives 0.
            if (value is int)
            {
                return (int)value;
            }

            long result;
            return long.TryParse(AsString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static ManagedObjectReference AsReference(object value)
        {
            var mor = value as ManagedObjectReference;
            if (mor != null)
            {
                return mor;
            }

            var nodes = value as XmlNode[];
            if (nodes == null)
            {
                return null;
            }

            var type = nodes.OfType<XmlAttribute>().FirstOrDefault(a => a.LocalName == "type");
            // For a type attribute "VirtualMachine" and the text "vm-42", the result has type
            // "VirtualMachine" and Value "vm-42"; without the attribute, type stays null.
            return new ManagedObjectReference { type = type == null ? null : type.Value, Value = AsString(value) };
        }

        public static ManagedObjectReference[] AsReferences(object value)
        {
            var array = value as ArrayOfManagedObjectReference;
            if (array != null)
            {
                return array.ManagedObjectReference ?? new ManagedObjectReference[0];
            }

            var single = AsReference(value);
            return single == null ? new ManagedObjectReference[0] : new[] { single };
        }

        public static Version AsVersion(object value)
        {
            Version version;
            // Version.TryParse needs at least a major and a minor part, so "6.7.0" parses, but
            // "6", empty or null input give null.
            return Version.TryParse(AsString(value) ?? string.Empty, out version) ? version : null;
        }
    }
}
