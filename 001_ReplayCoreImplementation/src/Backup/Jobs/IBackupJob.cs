using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.Backup.Jobs
{
    /// <summary>
    /// A job that archives recovery points to a location, or copies them to a seed drive.
    /// </summary>
    public interface IBackupJob : IBackgroundJob
    {
        new BackupJobRequest Request { get; }

        Guid CoreId { get; }

        BackupManifest BackupManifest { get; }

        IEnumerable<string> UsedVolumeImagesIds { get; }

        bool IsLocationAlreadyUsed(BackupLocation location);
    }
}
