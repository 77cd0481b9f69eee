/*
 * Both overloads copy Path, PathVolume and DisplayPath into a new DatabaseFileInfo, so a data file
 * and a log file compare by path and volume alone.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Contracts.Metadata.Sql;

    /// <summary>
    /// Turns the data and log files of SQL Server metadata into <see cref="DatabaseFileInfo"/>.
    /// </summary>
    public static class DatabaseFileInfoExtensions
    {
        public static DatabaseFileInfo ToDatabaseFileInfo(this DataFile dataFile)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }

            // DisplayPath is set after construction because it has a public setter and takes no
            // part in equality.
            return new DatabaseFileInfo(dataFile.Path, dataFile.PathVolume) { DisplayPath = dataFile.DisplayPath };
        }

        public static DatabaseFileInfo ToDatabaseFileInfo(this LogFile logFile)
        {
            if (logFile == null)
            {
                throw new ArgumentNullException("logFile");
            }

            return new DatabaseFileInfo(logFile.Path, logFile.PathVolume) { DisplayPath = logFile.DisplayPath };
        }
    }
}
