using System;

namespace MailboxRestore.Contracts.Settings
{
    /// <summary>
    /// The settings of the mailbox restore through MAPI: how long the restore server process may take to start
    /// and to answer, and where its binaries lie.
    /// </summary>
    public interface IMrSettings
    {
        /// <summary>
        /// Gets how long a started restore server may take until it answers.
        /// </summary>
        TimeSpan RestoreServerStartTimeout { get; }

        /// <summary>
        /// Gets how long one call to a restore server may take.
        /// </summary>
        TimeSpan RestoreServerCallTimeout { get; }

        /// <summary>
        /// Gets the folder of the restore server's binaries (beside the program by default).
        /// </summary>
        string BinariesPath { get; }

        /// <summary>
        /// Reads the settings again (after the configuration changed).
        /// </summary>
        void LoadSettings();
    }
}
