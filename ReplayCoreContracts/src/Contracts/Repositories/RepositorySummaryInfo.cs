/*
 * Data contract that describes one repository to clients: its identity, type, status, capacity,
 * specification, check state and files. KnownType lets a RepositoryInfo, which adds stats and an
 * optimization state, be sent where a RepositorySummaryInfo is declared. Without it, the
 * serializer would reject the derived type.
 */
namespace Replay.Core.Contracts.Repositories
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Repositories;
    using WCFClientBase;

    /// <summary>
    /// The summary of a repository.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RepositoryInfo))]
    public class RepositorySummaryInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }

        [DataMember]
        public RepositoryType RepositoryType { get; set; }

        [DataMember]
        public RepositoryStatus Status { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public ulong Free { get; set; }

        [DataMember]
        public bool IsRepositoryFrozen { get; set; }

        [DataMember]
        public bool IsNetworkRepository { get; set; }

        [DataMember]
        public ServerError ErrorDetail { get; set; }

        /// <summary>
        /// Holds the creation settings, including the text flag that IsReplicationOnlyRepository
        /// parses.
        /// </summary>
        [DataMember]
        public RepositorySpecification Specification { get; set; }

        [DataMember]
        public RepositoryCheckState RepositoryCheckState { get; set; }

        /// <summary>
        /// Can be null, because no constructor here creates this collection, unlike other contracts
        /// in this namespace.
        /// </summary>
        [DataMember]
        public Collection<RepositoryFileInfo> Files { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public int AgentsCount { get; set; }
    }
}
