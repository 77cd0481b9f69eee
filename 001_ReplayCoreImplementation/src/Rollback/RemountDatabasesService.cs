/*
 * Takes Exchange, SQL Server and Oracle databases on an agent offline before a rollback and brings
 * them back afterwards. DismountDatabases and MountDatabases follow the same pattern: start the
 * job on the agent through IAgentClient, poll its status every two seconds until it reports
 * finished, raise one event per result, then throw if any result failed. Oracle instances are shut
 * down before dismounting starts, and OpenOracleDatabases is a separate call that opens them after
 * restore. When auto remount is off, DismountDatabases can return a copy of the request with
 * already-dismounted Exchange mail stores removed. The only shared state is the injected event
 * generator and a static logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Oracle;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Sql;
using Replay.Logging;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Holds no per-call state; the agent client arrives as a parameter on every call, so one
    /// instance can serve different agents.
    /// </summary>
    public class RemountDatabasesService : IRemountDatabasesService
    {
        /// <summary>
        /// Receives every per-result event raised from ReportResult and the Generate*Event helpers.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public RemountDatabasesService(IEventGenerator eventGenerator)
        {
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Returns the request to use for the later remount. That is either the argument itself or
        /// a pruned copy, and it is null when the argument is null. Throws
        /// InvalidOperationException when any database fails to dismount.
        /// </summary>
        public RemountDatabases DismountDatabases(
            RemountDatabases remountDatabases,
            Guid agentId,
            string recoveryPointId,
            Guid jobId,
            bool autoRemountDatabases,
            IAgentClient agentClient)
        {
            // A null request or one without remount work skips all agent calls, and the argument
            // is returned as is.
            if (remountDatabases == null || !remountDatabases.HasRemountWork)
            {
                _logger.Trace("There are no Exchange/SQL/Oracle Server databases to dismount/detach on agent {0}", agentId);
                return remountDatabases;
            }
            _logger.Debug("Dismounting Exchange/SQL/Oracle Server databases on agent {0} for recovery point {1}", agentId, recoveryPointId);
            // Oracle instances are shut down through the agent before the dismount job starts. A
            // null or empty collection skips this step.
            var oracleMetadataCredentials = remountDatabases.OracleInstances;
            if (oracleMetadataCredentials != null && oracleMetadataCredentials.Any())
            {
                _logger.Debug("Shut down all Oracle database instances before stopping services...");
                agentClient.ShutdownOracleInstances(oracleMetadataCredentials);
            }
            // Only starts the job; the results come from polling GetRollbackMountDismountStatus
            // below.
            agentClient.StartDismountDatabases(remountDatabases);
            var mountDismountResult = new Collection<MountDismountResult>();
            // The loop exits only when the agent reports IsFinished, with a 2000 ms sleep between
            // remote status calls. This blocks the calling thread for the whole job.
            while (true)
            {
                var mountStatus = agentClient.GetRollbackMountDismountStatus();
                if (mountStatus.MountDismountStatus.IsFinished)
                {
                    // Results are read only from the final status. Status objects seen before
                    // IsFinished are discarded.
                    mountDismountResult.AddRange(mountStatus.MountDismountStatus.MountDismountResults);
                    break;
                }
                Thread.Sleep(2000);
            }
            // Every result, successful or not, is turned into events before the failure check, so
            // failed databases are still reported even though the method then throws.
            foreach (var result in mountDismountResult)
            {
                ReportResult(result, agentId, jobId);
            }
            // The message lists the failed database names, each followed by a newline, after a
            // leading newline. For failures "DB1" and "DB2" the seed NewLine becomes
            // NewLine+"DB1"+NewLine+"DB2"+NewLine.
            if (mountDismountResult.Any(x => !x.IsSucceeded))
            {
                var error = string.Format(RollbackLocalization.Culture, RollbackLocalization.FailedToDismountExchangeOrSQLServerDatabases,
                    mountDismountResult
                    .Where(r => !r.IsSucceeded)
                    .Aggregate(System.Environment.NewLine, (res, r) => res + r.DatabaseName + System.Environment.NewLine));
                throw new InvalidOperationException(error);
            }
            // Reaching this point means every result succeeded. With auto remount on, the full
            // request is returned. Otherwise, Exchange stores the agent found already dismounted
            // are dropped from the copy that is returned.
            if (!autoRemountDatabases)
            {
                // The query is lazy, so it is evaluated again inside
                // ExcludeAlreadyDismountedExchangeDatabases over the same collected results.
                var alreadyDismountedDatabases = mountDismountResult.Where(x => x.MountDismountAction == MountDismountAction.ExchangeMailStoreAlreadyDismounted);

                if (alreadyDismountedDatabases.Any())
                {
                    return ExcludeAlreadyDismountedExchangeDatabases(remountDatabases, alreadyDismountedDatabases);
                }
            }
            return remountDatabases;
        }

        /// <summary>
        /// Mirrors DismountDatabases: start the mount job, poll until finished, report each result,
        /// and throw InvalidOperationException naming failed databases. Nothing is returned, and no
        /// Oracle step runs here.
        /// </summary>
        public void MountDatabases(
            RemountDatabases remountDatabases,
            Guid agentId,
            string recoveryPointId,
            Guid jobId,
            IAgentClient agentClient)
        {
            // A null request or one without remount work returns immediately without contacting
            // the agent.
            if (remountDatabases == null || !remountDatabases.HasRemountWork)
            {
                _logger.Trace("There are no Exchange/MSSQL/Oracle databases to mount/attach on agent {0}", agentId);
                return;
            }
            _logger.Debug("Remounting Exchange/MSSQL/Oracle databases on agent {0} for recovery point {1}", agentId, recoveryPointId);
            // Oracle instances shut down during dismount are not reopened by this call; that is
            // done through OpenOracleDatabases.
            agentClient.StartMountDatabases(remountDatabases);
            var mountDismountResult = new Collection<MountDismountResult>();
            // Same polling as in DismountDatabases: exit only on IsFinished, sleeping 2000 ms
            // between status calls.
            while (true)
            {
                var mountStatus = agentClient.GetRollbackMountDismountStatus();
                if (mountStatus.MountDismountStatus.IsFinished)
                {
                    mountDismountResult.AddRange(mountStatus.MountDismountStatus.MountDismountResults);
                    break;
                }
                Thread.Sleep(2000);
            }
            // Events are raised for all results before the failure check.
            foreach (var result in mountDismountResult)
            {
                ReportResult(result, agentId, jobId);
            }
            // The exception text is built the same way as the dismount error, but uses the
            // mount-failure resource string.
            if (mountDismountResult.Any(x => !x.IsSucceeded))
            {
                var error = string.Format(RollbackLocalization.Culture, RollbackLocalization.FailedToMounExchangeOrSQLServerDatabases,
                    mountDismountResult
                    .Where(r => !r.IsSucceeded)
                    .Aggregate(System.Environment.NewLine, (res, r) => res + r.DatabaseName + System.Environment.NewLine));
                throw new InvalidOperationException(error);
            }
        }

        /// <summary>
        /// Does nothing for a null or empty collection. Otherwise it asks the agent to open the
        /// databases of the listed Oracle instances.
        /// </summary>
        public void OpenOracleDatabases(OracleInstanceMetadataCredentialsCollection oracleInstances, IAgentClient agentClient)
        {
            if (oracleInstances != null)
            {
                if (oracleInstances.Any())
                {
                   agentClient.OpenDatabasesAfterRestore(oracleInstances);
                }
            }
        }

        /// <summary>
        /// Removes each already-dismounted Exchange mail store, matched by distinguished name, from
        /// the object returned by DataContractCloning.Clone. The argument passed in is left
        /// unmodified.
        /// </summary>
        static RemountDatabases ExcludeAlreadyDismountedExchangeDatabases(
            RemountDatabases remountDatabases,
            IEnumerable<MountDismountResult> alreadyDismountedDatabasesResults)
        {
            var remountDatabasesClone = DataContractCloning.Clone(remountDatabases);
            // For Exchange80 the mail stores sit inside storage groups. Every other version keeps
            // a flat MailStores list on the server.
            if (remountDatabasesClone.ExchangeServer.ExchangeServerVersion == ExchangeServerVersion.Exchange80)
            {
                foreach (var databaseForExclude in alreadyDismountedDatabasesResults)
                {
                    // Single throws unless exactly one storage group holds a store with this name.
                    // The comparison is ordinal, so it is case-sensitive.
                    var correspondingStorageGroup = remountDatabasesClone.ExchangeServer.StorageGroups.Single(
                        x => x.MailStores.Any(
                                y => string.CompareOrdinal(y.DistinguishedName, databaseForExclude.DistinguishedMailStoreName) == 0));
                    // Within that group, Single again requires exactly one store with the matching
                    // distinguished name.
                    var correspondingMailStore = correspondingStorageGroup.MailStores.Single(x => string.CompareOrdinal(x.DistinguishedName, databaseForExclude.DistinguishedMailStoreName) == 0);
                    correspondingStorageGroup.MailStores.Remove(correspondingMailStore);
                }
                // Storage groups left with no mail stores are removed. Iterating backwards keeps
                // RemoveAt from shifting indices not yet visited. Groups [A:0 stores, B:1, C:0]
                // become [B]: i=2 removes C, i=1 keeps B, i=0 removes A.
                for (var i = remountDatabasesClone.ExchangeServer.StorageGroups.Count - 1; i >= 0; i--)
                {
                    if (remountDatabasesClone.ExchangeServer.StorageGroups[i].MailStores.Count == 0)
                    {
                        remountDatabasesClone.ExchangeServer.StorageGroups.RemoveAt(i);
                    }
                }
            }
            else
            {
                // Flat layout: each excluded result must match exactly one mail store by ordinal
                // name comparison, or Single throws.
                foreach (var databaseForExclude in alreadyDismountedDatabasesResults)
                {
                    var correspondingMailStore = remountDatabasesClone.ExchangeServer.MailStores.Single(x => string.CompareOrdinal(x.DistinguishedName, databaseForExclude.DistinguishedMailStoreName) == 0);
                    remountDatabasesClone.ExchangeServer.MailStores.Remove(correspondingMailStore);
                }
            }
            return remountDatabasesClone;
        }

        /// <summary>
        /// The kind flags are tested independently rather than with else-if, so a result with
        /// several flags set raises one event for each. A result with no flag set raises nothing.
        /// </summary>
        private void ReportResult(MountDismountResult result, Guid agentId, Guid jobId)
        {
            if (result.IsExchangeResult)
            {
                var details = new ExchangeRemountEventDetailsInfo(agentId, jobId)
                                  {
                                      DatabaseName = result.DatabaseName,
                                      ErrorDetails = result.Error
                                  };
                GenerateExchangeDatabaseEvent(result.MountDismountAction, details);
            }
            if (result.IsSqlDatabaseResult)
            {
                // SQL database results carry the server name in the details, along with the
                // database name and error.
                var details = new SqlRemountEventDetailsInfo(agentId, jobId, result.ServerName)
                {
                    DatabaseName = result.DatabaseName,
                    ErrorDetails = result.Error
                };
                GenerateSqlDatabaseEvent(result.MountDismountAction, details);
            }
            if (result.IsSqlServerResult)
            {
                // Server-level SQL results have no database name, only the server name and error.
                var details = new SqlServerEventDetailsInfo(agentId, jobId, result.ServerName)
                {
                    ErrorDetails = result.Error
                };
                GenerateSqlServerEvent(result.MountDismountAction, details);
            }
            if (result.IsOracleDatabaseResult)
            {
                var details = new OracleEventDetailsInfo(agentId, jobId, result.ServerName)
                {
                    ErrorDetails = result.Error
                };
                GenerateOracleEvent(result.MountDismountAction, details);
            }
            if (result.IsUnspecifiedError)
            {
                // Unspecified errors skip the action switch and always raise
                // UnspecifiedRemountErrorEvent, copying the message from result.Error.
                var details = new UnspecifiedRemountErrorEventDetailsInfo(agentId, jobId)
                              {
                                  ErrorMessage = result.Error.Message,
                                  ErrorDetails = result.Error
                              };
                _eventGenerator.GenerateEvent<UnspecifiedRemountErrorEvent, UnspecifiedRemountErrorEventDetailsInfo>(details);

            }
            // Only failed results whose error chain carries a server-side exception are logged, at
            // trace level, as extra diagnostics beyond the events.
            if (!result.IsSucceeded && result.Error != null && result.Error.ServerException != null && result.Error.ServerException.Exception != null)
            {
                _logger.TraceException(result.Error.ServerException.Exception, "Remount action failure details:\n");
            }
        }

        /// <summary>
        /// Maps SQL Server service stop, start and start-back outcomes to events. Any action not
        /// listed here raises no event.
        /// </summary>
        private void GenerateSqlServerEvent(MountDismountAction mountDismountAction, SqlServerEventDetailsInfo detailsInfo)
        {
            switch (mountDismountAction)
            {
                case MountDismountAction.SqlServerServiceStopCompleted:
                    _eventGenerator.GenerateEvent<SqlServerStopSucceededEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlServerServiceStopFailed:
                    _eventGenerator.GenerateEvent<SqlServerStopFailedEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlServerServiceStartCompleted:
                    _eventGenerator.GenerateEvent<SqlServerStartSucceededEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlServerServiceStartFailed:
                    _eventGenerator.GenerateEvent<SqlServerStartFailedEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;
				case MountDismountAction.SqlServerServiceStartBackCompleted:
                    _eventGenerator.GenerateEvent<SqlServerStartBackSucceededEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlServerServiceStartBackFailed:
                    _eventGenerator.GenerateEvent<SqlServerStartBackFailedEvent, SqlServerEventDetailsInfo>(detailsInfo);
                    break;

            }
        }

        /// <summary>
        /// Maps Oracle database and service stop/start outcomes to events. Other actions are
        /// ignored.
        /// </summary>
        private void GenerateOracleEvent(MountDismountAction mountDismountAction, OracleEventDetailsInfo detailsInfo)
        {
            switch (mountDismountAction)
            {
                case MountDismountAction.OracleDatabaseStopCompleted:
                    _eventGenerator.GenerateEvent<OracleDatabaseStopSucceededEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleDatabaseStopFailed:
                    _eventGenerator.GenerateEvent<OracleDatabaseStopFailedEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleDatabaseStartCompleted:
                    _eventGenerator.GenerateEvent<OracleDatabaseStartSucceededEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleDatabaseStartFailed:
                    _eventGenerator.GenerateEvent<OracleDatabaseStartFailedEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleServiceStopCompleted:
                    _eventGenerator.GenerateEvent<OracleServiceStopSucceededEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleServiceStopFailed:
                    _eventGenerator.GenerateEvent<OracleServiceStopFailedEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleServiceStartCompleted:
                    _eventGenerator.GenerateEvent<OracleServiceStartSucceededEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.OracleServiceStartFailed:
                    _eventGenerator.GenerateEvent<OracleServiceStartFailedEvent, OracleEventDetailsInfo>(detailsInfo);
                    break;
            }
        }

        /// <summary>
        /// Maps SQL database detach, attach, take-offline and their "back" counterparts to events.
        /// Actions outside these ten cases raise nothing.
        /// </summary>
        private void GenerateSqlDatabaseEvent(MountDismountAction mountDismountAction, SqlRemountEventDetailsInfo detailsInfo)
        {
            switch (mountDismountAction)
            {
                case MountDismountAction.SqlDatabaseDetachCompleted:
                    _eventGenerator.GenerateEvent<DetachSucceededEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseDetachFailed:
                    _eventGenerator.GenerateEvent<DetachFailedEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseAttachCompleted:
                    _eventGenerator.GenerateEvent<AttachSucceededEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseAttachFailed:
                    _eventGenerator.GenerateEvent<AttachFailedEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseTakeOfflineCompleted:
                    _eventGenerator.GenerateEvent<TakeOfflineSucceededEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseTakeOfflineFailed:
                    _eventGenerator.GenerateEvent<TakeOfflineFailedEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseAttachBackCompleted:
                    _eventGenerator.GenerateEvent<AttachBackSucceededEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseAttachBackFailed:
                    _eventGenerator.GenerateEvent<AttachBackFailedEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseTakeOfflineBackCompleted:
                    _eventGenerator.GenerateEvent<TakeOfflineBackSucceededEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.SqlDatabaseTakeOfflineBackFailed:
                    _eventGenerator.GenerateEvent<TakeOfflineBackFailedEvent, SqlRemountEventDetailsInfo>(detailsInfo);
                    break;
            }
        }

        /// <summary>
        /// Maps Exchange mail store dismount, mount and mount-back outcomes to events. Other
        /// actions are ignored.
        /// </summary>
        private void GenerateExchangeDatabaseEvent(MountDismountAction mountDismountAction, ExchangeRemountEventDetailsInfo detailsInfo)
        {
            switch (mountDismountAction)
            {
                case MountDismountAction.ExchangeMailStoreDismountCompleted:
                    _eventGenerator.GenerateEvent<DismountSucceededEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.ExchangeMailStoreDismountFailed:
                    _eventGenerator.GenerateEvent<DismountFailedEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.ExchangeMailStoreMountCompleted:
                    _eventGenerator.GenerateEvent<MountSucceededEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.ExchangeMailStoreMountFailed:
                    _eventGenerator.GenerateEvent<MountFailedEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.ExchangeMailStoreMountBackCompleted:
                    _eventGenerator.GenerateEvent<MountBackSucceededEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                case MountDismountAction.ExchangeMailStoreMountBackFailed:
                    _eventGenerator.GenerateEvent<MountBackFailedEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
                // This same action value is what DismountDatabases filters on when it prunes mail
                // stores from the request it returns.
                case MountDismountAction.ExchangeMailStoreAlreadyDismounted:
                    _eventGenerator.GenerateEvent<MailStoreAlreadyDismountedEvent, ExchangeRemountEventDetailsInfo>(detailsInfo);
                    break;
            }
        }
    }
}
