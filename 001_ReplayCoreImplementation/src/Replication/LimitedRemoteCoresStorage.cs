/*
 * Makes the remote core storage enforce the replication limits of the current version limitation.
 * Each add checks the existing count and throws an ApplianceRestrictionException before the base
 * class stores anything. When the limitations change, cores beyond the new maximum have their
 * replicated agents paused. Cores are ordered by creation date, so the oldest ones keep running.
 * Both the add checks and the change handler do nothing when the replication limitations are not
 * enabled.
 */
using System;
using System.Linq;

using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Localization.Base.Contracts;

using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.Replication
{
    public class LimitedRemoteCoresStorage : RemoteCoresStorage
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVersionLimitationManager _versionLimitationManager;

        public LimitedRemoteCoresStorage(IVersionLimitationManager versionLimitationManager)
        {
            _versionLimitationManager = versionLimitationManager;
            // Subscribing here means that every later limitation change re-checks the cores that
            // are already registered, not only new additions.
            versionLimitationManager.VersionLimitationsChanged += OnVersionLimitationsChanged;
        }

        public override void AddMasterCore(IRemoteMasterCore core)
        {
            // The check runs before the base add, so a rejected core is never stored.
            ThrowIfMasterCoresLimitAlreadyReached();

            base.AddMasterCore(core);
        }

        public override void AddSlaveCore(IRemoteSlaveCore core)
        {
            ThrowIfSlaveCoresLimitAlreadyReached();

            base.AddSlaveCore(core);
        }

        private void ThrowIfMasterCoresLimitAlreadyReached()
        {
            var replicationLimitations = _versionLimitationManager.VersionLimitation.ReplicationLimitations;

            if (!replicationLimitations.IsEnabled())
                return;

            // Only working master cores count toward the limit. With a maximum of 2 and two
            // working cores, 2 >= 2 throws, so the count can reach the maximum but never pass it.
            if (WorkingMasterCores.Count() >= replicationLimitations.MaxMasterReplicationCores)
            {
                // A maximum of 0 means no input replication at all, so any add throws and a
                // message without a count is chosen. Otherwise the message states the allowed
                // number.
                var errorMessage = replicationLimitations.MaxMasterReplicationCores == 0
                    ? ReplicationLocalization.DoesNotSupportInputReplication
                    : ReplicationLocalization.OnlyAmountOfInputReplicationCoresSupported;
                
                // The format arguments are the product alias followed by the maximum count.
                throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture, errorMessage, _versionLimitationManager.VersionLimitation.ProductAlias, 
                    _versionLimitationManager.VersionLimitation.ReplicationLimitations.MaxMasterReplicationCores));
            }
        }

        private void ThrowIfSlaveCoresLimitAlreadyReached()
        {
            var replicationLimitations = _versionLimitationManager.VersionLimitation.ReplicationLimitations;

            if (!replicationLimitations.IsEnabled())
                return;

            // Unlike the master check, all slave cores are counted here, not just working ones.
            if (AllSlaveCores.Count() >= _versionLimitationManager.VersionLimitation.ReplicationLimitations.MaxSlaveReplicationCores)
            {
                var message = _versionLimitationManager.VersionLimitation.ReplicationLimitations.MaxSlaveReplicationCores == 0
                    ? ReplicationLocalization.DoesNotSupportOutputReplication
                    : ReplicationLocalization.OnlyAmountOfOutputReplicationCoresSupported;
                
                throw new ApplianceRestrictionException(SafeFormatter.Format(ReplicationLocalization.Culture, message, _versionLimitationManager.VersionLimitation.ProductAlias, 
                    _versionLimitationManager.VersionLimitation.ReplicationLimitations.MaxSlaveReplicationCores));
            }
        }

        private void OnVersionLimitationsChanged(object sender, VersionLimitations limitations)
        {
            // The limitations passed with the event decide the check and the cut-off index. The
            // log lines below still read the product alias from the manager.
            if (!limitations.ReplicationLimitations.IsEnabled())
                return;

            // Sorted oldest first. With a maximum of 1 and three cores, indexes 1 and 2 are paused
            // and index 0 keeps replicating.
            var masterCores = WorkingMasterCores
                .OrderBy(kv => kv.Value.RemoteMasterCoreConfiguration.CreatedDate())
                .ToArray();

            if (masterCores.Length > limitations.ReplicationLimitations.MaxMasterReplicationCores)
            {
                // Starting at the maximum skips exactly the allowed number of oldest cores.
                for (int i = limitations.ReplicationLimitations.MaxMasterReplicationCores; i < masterCores.Length; i++)
                {
                    // Every agent replicated by the excess core is paused, with the calls spread
                    // across parallel threads.
                    masterCores[i].Value.ReplicatedAgents
                        .AsParallel()
                        .ForAll(c => c.PauseReplication(true));

                    // One event is raised per paused core, carrying the core's id, its display
                    // name and the master scope.
                    _versionLimitationManager.EventGenerator.GenerateEvent<ReplicationLimitedOnCoreEvent, ReplicationEventDetailsInfo>(new ReplicationEventDetailsInfo
                    {
                        RemoteMasterCoreId = masterCores[i].Key,
                        RemoteMasterCoreName = masterCores[i].Value.DisplayName,
                        EventScope = EventScope.Master
                    });

                    _logger.Debug("Replication of {0} was paused due to the {1} constraints applied to this slave Core", masterCores[i].Value.DisplayName, _versionLimitationManager.VersionLimitation.ProductAlias);
                }
            }

            // Slave cores get the same treatment as master cores, taken from all slave cores
            // rather than working ones.
            var slaveCores = AllSlaveCores
                .OrderBy(kv => kv.Value.RemoteSlaveCoreConfiguration.CreatedDate())
                .ToArray();

            if (slaveCores.Length > limitations.ReplicationLimitations.MaxSlaveReplicationCores)
            {
                for (int i = limitations.ReplicationLimitations.MaxSlaveReplicationCores; i < slaveCores.Length; i++)
                {
                    slaveCores[i].Value.ReplicatedAgents
                        .AsParallel()
                        .ForAll(c => c.PauseReplication(true));

                    // The slave event fills the slave id and name fields and uses the slave scope.
                    _versionLimitationManager.EventGenerator.GenerateEvent<ReplicationLimitedOnCoreEvent, ReplicationEventDetailsInfo>(new ReplicationEventDetailsInfo
                    {
                        RemoteSlaveCoreId = slaveCores[i].Key,
                        RemoteSlaveCoreName = slaveCores[i].Value.DisplayName,
                        EventScope = EventScope.Slave
                    });

                    _logger.Debug("Replication of {0} was paused due to the {1} constraints applied to this master Core", slaveCores[i].Value.DisplayName, _versionLimitationManager.VersionLimitation.ProductAlias);
                }
            }
        }
    }
}
