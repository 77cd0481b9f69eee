// Stand-in for the catalogue of the archive sessions that the tape backup server holds on tape (each session's backup
// manifest and the ids of its segments' backups). No tape backup server can be had here: no session is on tape, and
// segments read back from tape would land in the temporary folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Tapes;

namespace Replay.Core.Implementation.Tapes
{
    public class TapeBackupService : ITapeBackupService
    {
        public TapeBackupService()
        {
            Snapshots = new TapeBackupSnapshotCollection();
            TempPath = Path.Combine(Path.GetTempPath(), "TapeRestore");
        }

        public TapeBackupSnapshotCollection Snapshots { get; private set; }

        public string TempPath { get; private set; }

        public IEnumerable<string> GetBackupIds(string backupSessionId)
        {
            return Enumerable.Empty<string>();
        }
    }
}
