using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Attaches the files of a database to a SQL Server instance, tells whether it came online, and detaches it.
    /// </summary>
    public interface IDatabaseAttachabilityCheckHelper : IDisposable
    {
        void AttachDatabase(string databaseName, IEnumerable<string> filePaths);

        bool IsDatabaseOnline(string databaseName);

        void DetachDatabase(string databaseName);
    }
}
