using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.NetVaultClient
{
    public interface INetVaultService
    {
        TapeBackup GetSnapshot(string backupId);
        Guid RunRestoreJob(string backupId, string targetPath);
    }
}
