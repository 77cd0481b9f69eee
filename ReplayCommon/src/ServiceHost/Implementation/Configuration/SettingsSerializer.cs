/*
 * Reads and writes settings as data contract XML, creating a serializer per call with a resolver
 * that writes any type it does not otherwise know as its full name plus its assembly name. File
 * writes go through a temporary file, and the stream overloads leave the caller's stream open.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Replay.ServiceHost.Implementation.Configuration
{
    /// <summary>
    /// Writes settings as data contract XML; a value of a derived type keeps its type, so no known
    /// types need to be declared.
    /// </summary>
    internal static class SettingsSerializer
    {
        public static void Write<T>(string path, T value)
        {
            // Serializing into "<path>.tmp" first means a failure while writing leaves the
            // existing file untouched.
            var temporaryPath = path + ".tmp";
            using (var stream = File.Create(temporaryPath))
            {
                Write(stream, value);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temporaryPath, path);
        }

        public static void Write<T>(Stream stream, T value)
        {
            // CloseOutput false keeps the caller's stream open; disposing the writer flushes it.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = false }))
            {
                CreateSerializer(typeof(T)).WriteObject(writer, value);
            }
        }

        public static T Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Read<T>(stream);
            }
        }

        public static T Read<T>(Stream stream)
        {
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false }))
            {
                // The cast throws when the file holds a type other than T.
                return (T)CreateSerializer(typeof(T)).ReadObject(reader);
            }
        }

        private static DataContractSerializer CreateSerializer(Type type)
        {
            // An unlimited item count lets large lists be read; without reference preservation, a
            // shared object is written again at each use.
            return new DataContractSerializer(type, new DataContractSerializerSettings
            {
                DataContractResolver = new TypeNameResolver(),
                PreserveObjectReferences = false,
                MaxItemsInObjectGraph = int.MaxValue
            });
        }

        /// <summary>
        /// Names a type by its full name and assembly, and finds it again by them.
        /// </summary>
        private sealed class TypeNameResolver : DataContractResolver
        {
            public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
            {
                // Types the serializer already knows keep their normal contract names.
                if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
                {
                    return true;
                }

                var dictionary = new XmlDictionary();
                typeName = dictionary.Add(type.FullName);
                // For example, My.Ns.Foo in assembly Bar is written as the name My.Ns.Foo in the
                // namespace clr:Bar.
                typeNamespace = dictionary.Add("clr:" + type.Assembly.GetName().Name);
                return true;
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
            {
                if (typeNamespace != null && typeNamespace.StartsWith("clr:", StringComparison.Ordinal))
                {
                    // Substring(4) drops "clr:", giving Type.GetType("My.Ns.Foo, Bar"), which
                    // returns null instead of throwing when the type is not found.
                    var type = Type.GetType(typeName + ", " + typeNamespace.Substring(4), false);
                    if (type != null)
                    {
                        return type;
                    }
                }

                // Other names, and clr: types that cannot be loaded, fall back to the known types.
                return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
            }
        }
    }
}
