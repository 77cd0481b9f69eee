/*
 * Opens one SqlConnection in the constructor and runs parameterized statements on it until Dispose
 * closes it. The session lock timeout is set once, right after opening. Because that setting lasts
 * for the session, it covers every later statement on this connection. Each command gets the same
 * execution timeout, in whole seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// An open connection to a SQL Server instance.
    /// </summary>
    public sealed class SqlInteractionHelper : ISqlInteractionHelper
    {
        private readonly SqlConnection _connection;
        /// <summary>
        /// Applied to every command as its CommandTimeout.
        /// </summary>
        private readonly TimeSpan _executionTimeout;

        public SqlInteractionHelper(string connectionString, TimeSpan executionTimeout, TimeSpan sqlDatabaseLockTimeout)
        {
            _executionTimeout = executionTimeout;
            _connection = new SqlConnection(connectionString);
            _connection.Open();

            // SET LOCK_TIMEOUT is per session, so it must run on this same open connection; the
            // value is in milliseconds, e.g. 30 seconds becomes 30000.
            using (var command = CreateCommand("SET LOCK_TIMEOUT @timeout"))
            {
                command.Parameters.AddWithValue("@timeout", (int)sqlDatabaseLockTimeout.TotalMilliseconds);
                command.ExecuteNonQuery();
            }
        }

        public bool IsConnectedUnderSysadminPermissions()
        {
            using (var command = CreateCommand("SELECT IS_SRVROLEMEMBER(@role)"))
            {
                command.Parameters.AddWithValue("@role", "sysadmin");
                var result = command.ExecuteScalar();
                // IS_SRVROLEMEMBER answers 1, 0 or NULL; NULL arrives as DBNull and counts as not
                // sysadmin.
                return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
            }
        }

        public int ExecuteNonQuery(string statement, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(statement, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string statement, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(statement, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Closes the connection owned by this object; using it afterwards fails.
            _connection.Dispose();
        }

        private SqlCommand CreateCommand(string text, IDictionary<string, object> parameters)
        {
            var command = CreateCommand(text);
            foreach (var parameter in parameters)
            {
                // Null values are sent as DBNull so the parameter reaches the server as SQL NULL
                // instead of being left without a value.
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }

            return command;
        }

        private SqlCommand CreateCommand(string text)
        {
            // Seconds are truncated, e.g. 90.9 s gives 90, and a negative timeout becomes 0, which
            // SqlCommand treats as no limit.
            return new SqlCommand(text, _connection) { CommandTimeout = (int)Math.Max(0, _executionTimeout.TotalSeconds) };
        }
    }
}
