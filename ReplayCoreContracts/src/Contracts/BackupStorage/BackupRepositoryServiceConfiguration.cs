/*
 * Sets up the service behind archive-backed repositories: the repository configurations by id, a
 * root for temporary data, record caching and the processing thread count. The constructor
 * supplies the defaults for a new configuration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Agents.Groups;

namespace Replay.Core.Contracts.BackupStorage
{
    [DataContract(Name = "backupRepositoryServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupRepositoryServiceConfiguration
    {
        /// <summary>
        /// These defaults hold only for objects built in code. DataContractSerializer does not call
        /// this constructor, so absent members come back as null, false or 0.
        /// </summary>
        public BackupRepositoryServiceConfiguration()
        {
            Repositories = new Dictionary<Guid, BackupRepositoryConfiguration>();
            // Defaults to a BackupRepositories folder under Path.GetTempPath(), for example
            // <temp>\BackupRepositories.
            TempDataRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BackupRepositories");
            UseCacheForBackupReaderWriter = true;
            // Defaults to the logical processor count, for example 8 on four cores with two
            // threads each. ProcessorCount is positive, so the uint cast keeps its value.
            MaxProcessTreads = (uint)System.Environment.ProcessorCount;
        }

        [DataMember(Name = "repositories")]
        public Dictionary<Guid, BackupRepositoryConfiguration> Repositories { get; set; }

        [DataMember(Name = "tempDataRootPath")]
        public string TempDataRootPath { get; set; }

        /// <summary>
        /// Whether the readers of attached archives keep the records they read in a cache.
        /// </summary>
        [DataMember(Name = "useCacheForBackupReaderWriter")]
        public bool UseCacheForBackupReaderWriter { get; set; }

        /// <summary>
        /// How many threads process (decrypt, decompress) the records read from attached archives.
        /// </summary>
        [DataMember(Name = "maxProcessTreads")]
        public uint MaxProcessTreads { get; set; }
    }
}
