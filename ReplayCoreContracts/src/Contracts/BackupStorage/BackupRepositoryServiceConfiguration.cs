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
        public BackupRepositoryServiceConfiguration()
        {
            Repositories = new Dictionary<Guid, BackupRepositoryConfiguration>();
            TempDataRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BackupRepositories");
        }

        [DataMember(Name = "repositories")]
        public Dictionary<Guid, BackupRepositoryConfiguration> Repositories { get; set; }

        [DataMember(Name = "tempDataRootPath")]
        public string TempDataRootPath { get; set; }
    }
}
