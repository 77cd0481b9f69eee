using System;

namespace MailboxRestore.Contracts.Exchange
{
    /// <summary>
    /// Checks the paths of an Exchange database before it is opened: the database file, the folder of its
    /// transaction logs and its system folder (the checkpoint file).
    /// </summary>
    public interface IDatabaseFactory
    {
        /// <summary>
        /// Throws when <paramref name="databaseFilePath"/> is not an existing Exchange database file (.edb).
        /// </summary>
        void VerifyDatabasePath(string databaseFilePath);

        /// <summary>
        /// Returns whether <paramref name="logsPath"/> is a folder that holds transaction logs (E??*.log).
        /// </summary>
        bool VerifyLogsPath(string logsPath);

        /// <summary>
        /// Returns whether <paramref name="systemPath"/> is a folder that holds a checkpoint file (E??.chk).
        /// </summary>
        bool VerifySystemPath(string systemPath);
    }
}
