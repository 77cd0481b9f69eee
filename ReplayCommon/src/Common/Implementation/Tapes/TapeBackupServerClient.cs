// Stand-in for the client of the tape backup server that writes archive segments to tape and reads them back (its
// backups, backup and restore jobs, their status). No tape backup server can be had here: every call fails as a
// call to an unreachable server does.
using System;
using System.Net;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.Tapes
{
    public class TapeBackupServerClient : INetVaultService
    {
        public TapeBackup GetSnapshot(string backupId)
        {
            throw Unreachable();
        }

        public Guid RunRestoreJob(string backupId, string targetPath)
        {
            throw Unreachable();
        }

        public Guid RunBackupJob(string sourcePath, string backupName)
        {
            throw Unreachable();
        }

        public NetVaultJobStatus GetJobStatus(Guid jobId)
        {
            throw Unreachable();
        }

        private static WebException Unreachable()
        {
            return new WebException("No tape backup server can be reached.", WebExceptionStatus.ConnectFailure);
        }
    }
}
