using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// What a DVM repository is created with: its name, storage options and how many operations it
    /// runs at once.
    /// </summary>
    [DataContract]
    public class RepositorySpecification
    {
        public const uint DefaultMaxConcurrentOperations = 64;

        public RepositorySpecification()
        {
            EnableDedupe = true;
            EnableCompression = true;
            MaxConcurrentOperations = DefaultMaxConcurrentOperations;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool EnableDedupe { get; set; }

        [DataMember]
        public bool EnableCompression { get; set; }

        [DataMember]
        public bool EnableDirectoryAutoRepair { get; set; }

        [DataMember]
        public uint MaxConcurrentOperations { get; set; }

        [DataMember]
        public AllocationPolicy AllocationPolicy { get; set; }

        /// <summary>
        /// "True" for a repository that only receives replicated recovery points; stored as text.
        /// </summary>
        [DataMember]
        public string IsReplicationOnly { get; set; }

        /// <summary>
        /// Whether IsReplicationOnly holds a true value.
        /// </summary>
        public bool IsReplicationOnlyRepository()
        {
            bool result;
            return bool.TryParse(IsReplicationOnly, out result) && result;
        }
    }
}
