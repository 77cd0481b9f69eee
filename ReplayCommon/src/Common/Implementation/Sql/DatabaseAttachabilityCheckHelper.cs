/*
 * Attaches a set of database files under a name, reports whether a database is online, and
 * detaches it, running every statement through the ISqlInteractionHelper passed in. AttachDatabase
 * does not send a finished CREATE DATABASE text. It sends a batch that assembles one inside the
 * server from its parameters and runs it with sp_executesql. The class holds only the interaction
 * helper and its Dispose does nothing, so the caller keeps the connection and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// Attaches and detaches databases with T-SQL; names and paths travel as parameters and are quoted by the server.
    /// </summary>
    public sealed class DatabaseAttachabilityCheckHelper : IDatabaseAttachabilityCheckHelper
    {
        private readonly ISqlInteractionHelper _sqlInteractionHelper;

        public DatabaseAttachabilityCheckHelper(ISqlInteractionHelper sqlInteractionHelper)
        {
            _sqlInteractionHelper = sqlInteractionHelper;
        }

        public void AttachDatabase(string databaseName, IEnumerable<string> filePaths)
        {
            // Materialized once so the paths are enumerated a single time and can be counted and
            // indexed below.
            var paths = filePaths.ToList();
            if (paths.Count == 0)
            {
                // An empty file list fails here, before any statement reaches the server.
                throw new ArgumentException("A database needs at least one file to attach.", "filePaths");
            }

            var parameters = new Dictionary<string, object> { { "@name", databaseName } };
            // The batch builds @sql piece by piece; with two paths it ends up as CREATE DATABASE
            // [name] ON (FILENAME = N'first'), (FILENAME = N'second') FOR ATTACH.
            var statement = new StringBuilder("DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name) + N' ON '");
            for (var index = 0; index < paths.Count; index++)
            {
                // Each path gets its own parameter, @file0, @file1 and so on, matching its index.
                var parameterName = "@file" + index;
                parameters.Add(parameterName, paths[index]);
                // The path is wrapped in N'...' inside @sql, and REPLACE doubles any single quote
                // in it first; only entries after the first are preceded by a comma.
                statement.AppendFormat(
                    System.Globalization.CultureInfo.InvariantCulture,
                    " + N'{0}(FILENAME = N''' + REPLACE({1}, N'''', N'''''') + N''')'",
                    index == 0 ? string.Empty : ", ",
                    parameterName);
            }

            // The batch is closed and the assembled text is executed in the same round trip.
            statement.Append(" + N' FOR ATTACH'; EXEC sp_executesql @sql;");
            _sqlInteractionHelper.ExecuteNonQuery(statement.ToString(), parameters);
        }

        public bool IsDatabaseOnline(string databaseName)
        {
            // With no row for the name the scalar is null, and the as-cast also turns any
            // non-string into null, so both cases read as not online.
            var state = _sqlInteractionHelper.ExecuteScalar(
                "SELECT state_desc FROM sys.databases WHERE name = @name",
                new Dictionary<string, object> { { "@name", databaseName } }) as string;
            // Only the ONLINE state, in any letter case, counts; states such as OFFLINE or
            // RESTORING give false.
            return string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase);
        }

        public void DetachDatabase(string databaseName)
        {
            // With @skipchecks set to 'true', sp_detach_db does not update statistics before
            // detaching.
            _sqlInteractionHelper.ExecuteNonQuery(
                "EXEC sp_detach_db @dbname = @name, @skipchecks = 'true'",
                new Dictionary<string, object> { { "@name", databaseName } });
        }

        public void Dispose()
        {
        }
    }
}
