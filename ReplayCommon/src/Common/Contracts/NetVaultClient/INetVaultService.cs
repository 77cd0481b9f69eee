using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.NetVaultClient
{
    public interface INetVaultService
    {
        TapeBackup GetSnapshot(string backupId);
        Guid RunRestoreJob(string backupId, string targetPath);

        /// <summary>
        /// Writes the folder at sourcePath to tape; returns the id of the tape job.
        /// </summary>
        Guid RunBackupJob(string sourcePath, string backupName);

        NetVaultJobStatus GetJobStatus(Guid jobId);
    }
}
