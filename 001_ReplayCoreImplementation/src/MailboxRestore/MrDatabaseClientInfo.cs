/*
 * Carries, for one open database, the database itself, the ID of its recovery point, a WCF client
 * and the mailbox restore host process.
 */
using System.Diagnostics;
using Replay.Core.Contracts.MailboxRestore;

namespace Replay.Core.Implementation.MailboxRestore
{
    public sealed class MrDatabaseClientInfo
    {
        public MrDatabase Database { get; set; }
        public string RecoveryPointId { get; set; }
        public MailboxRestoreHost.WcfMailboxRestoreServerClient WcfClient { get; set; }
        public Process MailboxRestoreHostProcess { get; set; }
    }
}
