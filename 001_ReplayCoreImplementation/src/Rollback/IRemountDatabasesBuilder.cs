/*
 * Declares how a restore gets the list of databases to take offline and bring back, as one
 * RemountDatabasesResponse per request.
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
    /// Finds the Exchange stores, SQL databases and Oracle instances on the volumes of a restore.
    /// </summary>
    public interface IRemountDatabasesBuilder
    {
        /// <summary>
        /// Works from the request alone.
        /// </summary>
        RemountDatabasesResponse BuildRemountDatabasesList(RollbackJobRequest request);

        /// <summary>
        /// Same, but with a recovery point the caller already holds.
        /// </summary>
        RemountDatabasesResponse BuildRemountDatabasesList(RollbackJobRequest request, IRecoveryPoint recoveryPoint);
    }
}
