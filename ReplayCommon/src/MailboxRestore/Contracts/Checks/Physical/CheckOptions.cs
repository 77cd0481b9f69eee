using System;

namespace MailboxRestore.Contracts.Checks.Physical
{
    /// <summary>
    /// The physical checks run over the pages of an Exchange database file.
    /// </summary>
    [Flags]
    public enum CheckOptions
    {
        None = 0,

        /// <summary>
        /// Each page's stored checksum against the one calculated from its data.
        /// </summary>
        Checksum = 1
    }
}
