/*
 * Configures one repository backed by an archive: its name, the locations that hold the archive,
 * and whether it is frozen. BackupRepositoryServiceConfiguration keeps these by Guid, and
 * IBackupRepositoryFactory.Create takes one together with an id.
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
    [DataContract(Name = "backupRepositoryConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupRepositoryConfiguration
    {
        public BackupRepositoryConfiguration()
        {
            // Starts empty for objects built in code. DataContractSerializer skips constructors,
            // so data without locations leaves this null.
            Locations = new BackupLocationCollection();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "locations")]
        public BackupLocationCollection Locations { get; set; }

        /// <summary>
        /// Whether the attached archive is kept as it is (read only): nothing is written into its locations.
        /// </summary>
        [DataMember(Name = "isFrozen")]
        public bool IsFrozen { get; set; }
    }
}
