/*
 * Validates where an Exchange database lives. VerifyDatabasePath throws when the database file
 * path is bad. VerifyLogsPath and VerifySystemPath instead return false when a folder holds no
 * file matching E*.log or E*.chk. Each check reads the file system when it is called, so results
 * can change between calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MailboxRestore.Contracts.Exchange;

namespace MailboxRestore.Implementation.Exchange
{
    /// <summary>
    /// Checks the paths of an Exchange database on the file system.
    /// </summary>
    public class DatabaseFactory : IDatabaseFactory
    {
        private const string DatabaseFileExtension = ".edb";

        public void VerifyDatabasePath(string databaseFilePath)
        {
            if (string.IsNullOrWhiteSpace(databaseFilePath))
            {
                // Blank or whitespace-only paths also end up here as ArgumentNullException, not
                // only null.
                throw new ArgumentNullException("databaseFilePath");
            }

            // The comparison ignores case, so 'priv1.EDB' passes. It runs before File.Exists, so a
            // missing path with the wrong extension gets ArgumentException rather than
            // FileNotFoundException.
            if (!string.Equals(Path.GetExtension(databaseFilePath), DatabaseFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not an Exchange database file (*.edb).", databaseFilePath), "databaseFilePath");
            }

            if (!File.Exists(databaseFilePath))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "The Exchange database file '{0}' does not exist.", databaseFilePath), databaseFilePath);
            }
        }

        public bool VerifyLogsPath(string logsPath)
        {
            return HasFiles(logsPath, "E*.log");
        }

        public bool VerifySystemPath(string systemPath)
        {
            return HasFiles(systemPath, "E*.chk");
        }

        private static bool HasFiles(string folder, string pattern)
        {
            // Short-circuits: a blank or missing folder gives false without enumerating, and Any
            // stops at the first matching file.
            return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) && Directory.EnumerateFiles(folder, pattern).Any();
        }
    }
}
