using System;
using System.Data.SqlClient;

namespace Replay.Common.Contracts.Sql
{
    public interface ISqlInteractionHelperFactory
    {
        /// <summary>
        /// Opens a connection to the instance that the connection settings name.
        /// </summary>
        /// <param name="useCurrentIdentityForWindowsAuthentication">With Windows authentication, log on as the
        /// account the Core runs under rather than as the user the settings name.</param>
        ISqlInteractionHelper Create(
            SqlConnectionStringBuilder connectionInfo,
            TimeSpan connectionTimeout,
            bool useCurrentIdentityForWindowsAuthentication,
            TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout,
            bool nonPooledConnection);
    }
}
