/*
 * Derives a connection string from the caller's settings, with a connect timeout, a pooling choice
 * and, where asked, credentials cleared, and opens a SqlInteractionHelper on it.
 */
using System;
using System.Data.SqlClient;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Sql
{
    public class SqlInteractionHelperFactory : ISqlInteractionHelperFactory
    {
        public ISqlInteractionHelper Create(
            SqlConnectionStringBuilder connectionInfo,
            TimeSpan connectionTimeout,
            bool useCurrentIdentityForWindowsAuthentication,
            TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout,
            bool nonPooledConnection)
        {
            // Copying the string into a new builder leaves the caller's builder unchanged; the
            // connect timeout is at least one second, so 0.5 s becomes 1.
            var builder = new SqlConnectionStringBuilder(connectionInfo.ConnectionString)
            {
                ConnectTimeout = (int)Math.Max(1, connectionTimeout.TotalSeconds),
                Pooling = !nonPooledConnection
            };

            // With integrated security and the current identity requested, any user name and
            // password are cleared so no SQL login travels with the Windows credentials.
            if (builder.IntegratedSecurity && useCurrentIdentityForWindowsAuthentication)
            {
                builder.UserID = string.Empty;
                builder.Password = string.Empty;
            }

            return new SqlInteractionHelper(builder.ConnectionString, executionTimeout, sqlDatabaseLockTimeout);
        }
    }
}
