using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// A connection to one SQL Server instance.
    /// </summary>
    public interface ISqlInteractionHelper : IDisposable
    {
        /// <summary>
        /// Whether the login of the connection is a member of the sysadmin server role.
        /// </summary>
        bool IsConnectedUnderSysadminPermissions();

        /// <summary>
        /// Runs a statement whose values are given as parameters (by name, with their '@').
        /// </summary>
        int ExecuteNonQuery(string statement, IDictionary<string, object> parameters);

        object ExecuteScalar(string statement, IDictionary<string, object> parameters);
    }
}
