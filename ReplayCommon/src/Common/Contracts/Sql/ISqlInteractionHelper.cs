using System;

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
    }
}
