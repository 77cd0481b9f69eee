using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions
{
    /// <summary>
    /// The details of an event: the agents, repository, cores and job it concerns, and an error if any.
    /// Derived details types are known to the serializer through <see cref="GetKnownTypes"/>.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    [KnownType("GetKnownTypes")]
    public class EventDetailsInfo
    {
        private static readonly object _knownTypesLock = new object();
        private static List<Type> _knownTypes;

        private AgentIdsCollection _agentIds;

        [DataMember]
        public AgentIdsCollection AgentIds
        {
            get { return _agentIds ?? (_agentIds = new AgentIdsCollection()); }
            set { _agentIds = value; }
        }

        [DataMember]
        public string AgentDisplayName { get; set; }

        [DataMember]
        public Guid? RepositoryId { get; set; }

        [DataMember]
        public Guid? RemoteSlaveCoreId { get; set; }

        [DataMember]
        public Guid? RemoteMasterCoreId { get; set; }

        [DataMember]
        public Guid? JobId { get; set; }

        /// <summary>
        /// The display name of the remote source (master) Core, for events that name it without its id.
        /// </summary>
        [DataMember]
        public string RemoteMasterCoreName { get; set; }

        /// <summary>
        /// The display name of the remote target (slave) Core(s), for events that name it without its id.
        /// </summary>
        [DataMember]
        public string RemoteSlaveCoreName { get; set; }

        [DataMember]
        public WCFClientBase.ServerError ErrorDetails { get; set; }

        /// <summary>
        /// Every non-abstract subclass of EventDetailsInfo in the loaded assemblies.
        /// </summary>
        public static IEnumerable<Type> GetKnownTypes()
        {
            lock (_knownTypesLock)
            {
                if (_knownTypes == null)
                {
                    var baseType = typeof(EventDetailsInfo);
                    _knownTypes = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .SelectMany(GetLoadableTypes)
                        .Where(t => t != baseType && baseType.IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters)
                        .ToList();
                }
                return _knownTypes;
            }
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
