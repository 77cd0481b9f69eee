using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    public interface ISeedDriveService : IConfigurableService<SeedDrivesConfiguration>
    {
        Guid CopyToSeedDrive(BackupJobRequest request);

        Guid ConsumeSeedDrive(RestoreJobRequest request);

        void RemoveAgentFromSeedDrives(Guid agentId);

        void AbandonOutstandingSeedDrive(Guid seedDriveId);

        void AbandonOutstandingSeedDrivesForSlaveCore(Guid slaveCoreId);

        AgentSeedDriveInfo GetAgentLatestSeedDriveInfo(Guid agentId, Guid slaveCoreId);

        AgentSeedDrivesInfoCollection GetAgentOutstandingSeedDrives(Guid agentId);

        ConsumedSeedDrivesCollection HandleGetConsumedSeedDrives(Guid agentId);

        void SyncSeedDrives(Guid agentId);

        void SyncSeedDrives(Guid agentId, Guid slaveCoreId);

        BackupManifest GetSeedDriveManifest(Guid coreId, BackupLocation location);

        void VerifySeedDriveConsistency(BackupLocation location, int timeout);
    }
}
