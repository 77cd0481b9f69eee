using System;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The Core's SQL Server work: connection tests and attachability checks of recovery points.
    /// </summary>
    public interface ISqlService
    {
        /// <summary>
        /// A machine's recovery points were checked for attachability.
        /// </summary>
        event EventHandler<NightlyJobAgentEventArgs> AttachabilityChecked;

        /// <summary>
        /// Tests that each instance of the credentials can be logged on to with sysadmin rights.
        /// </summary>
        void TestSqlConnection(SqlCredentials credentials);

        /// <summary>
        /// Tests, on the protected machine, the logon to one of its instances.
        /// </summary>
        void TestSqlConnection(Guid agentId, InstanceCredentials instanceCredentials);

        /// <summary>
        /// Starts an attachability check of a recovery point; returns the id of the job.
        /// </summary>
        Guid ForceAttachability(string recoveryPointId);

        void ForceNightlyAttachability();

        void SetAttachabilitySettings(AttachabilitySettings settings);

        AttachabilitySettings GetAttachabilitySettings();

        CoreSqlInstances GetCoreSqlInstances();
    }
}
