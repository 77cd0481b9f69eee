using System;

namespace MailboxRestore.Contracts.Restore
{
    /// <summary>
    /// A started restore server: its id (which names its endpoint), display name, process and whether it
    /// loaded MAPI.
    /// </summary>
    public class RestoreServerInstance
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public int ProcessId { get; set; }

        public bool IsMapiLoaded { get; set; }

        /// <summary>
        /// Returns the named pipe address that the restore server of <paramref name="id"/> listens on.
        /// </summary>
        public static Uri GetAddress(string id)
        {
            return new Uri("net.pipe://localhost/MailboxRestore.Restore.Server/" + id);
        }
    }
}
