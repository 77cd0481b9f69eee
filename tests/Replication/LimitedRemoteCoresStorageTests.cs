/*
 * Tests LimitedRemoteCoresStorage, which stores source (master) and target (slave) Cores while
 * enforcing the edition's replication limits. Limits builds a limitation set and serves it through
 * the VersionLimitation getter of a fake IVersionLimitationManager. SlaveCore and MasterCore build
 * fakes with a fresh id, and the master also gets a fixed pairing state. An add beyond the limit
 * must throw ApplianceRestrictionException without storing the Core. A master in PairingPending
 * does not count toward MaxMasterReplicationCores. With limits disabled, even maxima of zero
 * accept Cores.
 */
using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Replication;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class LimitedRemoteCoresStorageTests
    {
        /// <summary>
        /// enabled turns enforcement on or off; maxMasters caps source Cores and maxSlaves caps
        /// target Cores.
        /// </summary>
        private static IVersionLimitationManager Limits(bool enabled, int maxMasters, int maxSlaves)
        {
            var limitations = new VersionLimitations { ProductAlias = "Edition" };
            limitations.ReplicationLimitations.Enabled = enabled;
            limitations.ReplicationLimitations.MaxMasterReplicationCores = maxMasters;
            limitations.ReplicationLimitations.MaxSlaveReplicationCores = maxSlaves;
            return new InterfaceFake<IVersionLimitationManager>()
                .On("get_VersionLimitation", a => limitations)
                .Object;
        }

        private static IRemoteSlaveCore SlaveCore()
        {
            var id = Guid.NewGuid();
            // The id is captured once, so every read of Id on this fake returns the same value.
            return new InterfaceFake<IRemoteSlaveCore>().On("get_Id", a => id).Object;
        }

        private static IRemoteMasterCore MasterCore(ReplicationPairingState state)
        {
            var id = Guid.NewGuid();
            return new InterfaceFake<IRemoteMasterCore>().On("get_Id", a => id).On("get_State", a => state).Object;
        }

        [Fact]
        public void SlaveCoresUpToTheEditionLimitAreAdded()
        {
            // With a slave limit of 2, the second add still fits.
            var storage = new LimitedRemoteCoresStorage(Limits(true, 5, 2));

            storage.AddSlaveCore(SlaveCore());
            storage.AddSlaveCore(SlaveCore());

            Assert.Equal(2, storage.AllSlaveCores.Count);
        }

        [Fact]
        public void SlaveCoreBeyondTheEditionLimitIsRefusedAndNotStored()
        {
            var storage = new LimitedRemoteCoresStorage(Limits(true, 5, 1));
            storage.AddSlaveCore(SlaveCore());

            // With a limit of 1 and one Core already stored, the second add must throw and leave
            // the count at 1.
            Assert.Throws<ApplianceRestrictionException>(() => storage.AddSlaveCore(SlaveCore()));
            Assert.Single(storage.AllSlaveCores);
        }

        [Fact]
        public void EditionWithoutIncomingReplicationRefusesTheFirstMasterCore()
        {
            // A MaxMasterReplicationCores of 0 refuses even the first Paired master.
            var storage = new LimitedRemoteCoresStorage(Limits(true, 0, 5));

            Assert.Throws<ApplianceRestrictionException>(() => storage.AddMasterCore(MasterCore(ReplicationPairingState.Paired)));
            Assert.Empty(storage.AllMasterCores);
        }

        [Fact]
        public void PendingMasterCoresDoNotCountAgainstTheLimit()
        {
            var storage = new LimitedRemoteCoresStorage(Limits(true, 1, 5));
            // Traced with a limit of 1: the pending master counts 0, so the Paired one is accepted
            // (2 stored, 1 counted). A second Paired master would make 2 counted, so it is
            // refused.
            storage.AddMasterCore(MasterCore(ReplicationPairingState.PairingPending));

            storage.AddMasterCore(MasterCore(ReplicationPairingState.Paired));

            Assert.Equal(2, storage.AllMasterCores.Count);
            Assert.Throws<ApplianceRestrictionException>(() => storage.AddMasterCore(MasterCore(ReplicationPairingState.Paired)));
        }

        [Fact]
        public void DisabledLimitsAcceptAnyNumberOfCores()
        {
            // Both maxima are 0, yet nothing is refused while Enabled is false.
            var storage = new LimitedRemoteCoresStorage(Limits(false, 0, 0));

            storage.AddSlaveCore(SlaveCore());
            storage.AddMasterCore(MasterCore(ReplicationPairingState.Paired));

            Assert.Single(storage.AllSlaveCores);
            Assert.Single(storage.AllMasterCores);
        }
    }
}
