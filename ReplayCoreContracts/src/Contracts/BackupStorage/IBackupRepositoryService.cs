/*
 * Contract for the service that keeps backup repositories, exposed as a dictionary keyed by Guid.
 * Callers can read the service configuration and list the agents backed up to one repository. They
 * can create a repository from a configuration, and change, delete, mount or unmount one by its
 * id. They can also check a collection of backup locations.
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
    public interface IBackupRepositoryService
    {
        IDictionary<Guid, IBackupRepository> Repositories { get; }
        BackupRepositoryServiceConfiguration ReadConfiguration();
        AgentInfoSummaryCollection GetBackupAgents(Guid repositoryId);
        void SetConfiguration(Guid id, BackupRepositoryConfiguration configuration);
        void Create(BackupRepositoryConfiguration configuration);
        void VerifyLocations(BackupLocationCollection locations);
        void Delete(Guid id);
        void Mount(Guid id);
        void Unmount(Guid id);
    }
}
