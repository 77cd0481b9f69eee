/*
 * Turns job infos into data contract XML strings and back with one shared DataContractSerializer,
 * built on first use. Its known types come from scanning the loaded assemblies for concrete
 * request classes, so a job info holding any such request can be written and read back. Null or
 * empty input gives null both ways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Writes a job info as data contract XML, as kept in the job history. The request of a job is
    /// of a derived type, so every job request type of the loaded assemblies is a known type.
    /// </summary>
    public class BackgroundJobInfoSerializer : IBackgroundJobInfoSerializer
    {
        /// <summary>
        /// Lazy builds the serializer once, thread-safely by default, so the assembly scan runs
        /// once and sees only the assemblies loaded by then.
        /// </summary>
        private readonly Lazy<DataContractSerializer> _serializer = new Lazy<DataContractSerializer>(CreateSerializer);

        public string Serialize(BackgroundJobInfo info)
        {
            if (info == null)
            {
                return null;
            }
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer))
                {
                    _serializer.Value.WriteObject(xmlWriter, info);
                }
                return writer.ToString();
            }
        }

        public BackgroundJobInfo Deserialize(string info)
        {
            if (string.IsNullOrEmpty(info))
            {
                return null;
            }
            using (var reader = new StringReader(info))
            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (BackgroundJobInfo)_serializer.Value.ReadObject(xmlReader);
            }
        }

        private static DataContractSerializer CreateSerializer()
        {
            return new DataContractSerializer(typeof(BackgroundJobInfo), FindKnownTypes());
        }

        private static IEnumerable<Type> FindKnownTypes()
        {
            var requestType = typeof(BackgroundJobRequest);
            // Dynamic assemblies are skipped; a type counts only if it derives from
            // BackgroundJobRequest, is neither abstract nor an open generic, and carries
            // DataContract itself rather than through inheritance.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(GetLoadableTypes)
                .Where(t => requestType.IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters &&
                            t.GetCustomAttributes(typeof(DataContractAttribute), false).Any())
                .ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types of an assembly fail to load, the ones that did load are still
                // used.
                return e.Types.Where(t => t != null);
            }
        }
    }
}
