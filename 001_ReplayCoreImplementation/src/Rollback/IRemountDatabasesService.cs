/*
 * Declares the database steps around a restore, each carried out through the IAgentClient passed
 * in rather than one the service finds itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Dismounts the databases on the volumes of a restore before it and mounts them again after
    /// it.
    /// </summary>
    public interface IRemountDatabasesService
    {
        /// <summary>
        /// Returns a RemountDatabases value built from the one given; the agent, recovery point and
        /// job ids and the autoRemountDatabases flag come with it.
        /// </summary>
        RemountDatabases DismountDatabases(RemountDatabases remountDatabases, Guid agentId, string recoveryPointId, Guid jobId, bool autoRemountDatabases, IAgentClient agentClient);

        void MountDatabases(RemountDatabases remountDatabases, Guid agentId, string recoveryPointId, Guid jobId, IAgentClient agentClient);

        /// <summary>
        /// Oracle instances come as their own collection with credentials, apart from
        /// RemountDatabases.
        /// </summary>
        void OpenOracleDatabases(OracleInstanceMetadataCredentialsCollection oracleInstances, IAgentClient agentClient);
    }
}
