/*
 * Tests how LicenseSpaceProvider derives unused licensed space from the repository size limit and
 * the measured repository total. Two hand-written fakes feed it. The limitation manager carries
 * only the size-limited flag and the maximum size. The size calculator returns a fixed total and
 * records the includeReplicationOnly flag of its last call. The tests show that an unlimited size
 * gives ulong.MaxValue without measuring, that a limit gives maximum minus total with
 * replication-only repositories excluded, and that usage above the limit gives zero.
 */
using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.Limitation;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class LicenseSpaceProviderTests
    {
        /// <summary>
        /// Only VersionLimitation carries data; the event, the event generator and the default
        /// transfer schedule are inert.
        /// </summary>
        private sealed class FakeLimitationManager : IVersionLimitationManager
        {
            public FakeLimitationManager(bool sizeLimited, ulong maxSize)
            {
                VersionLimitation = new VersionLimitations();
                VersionLimitation.RepositoriesLimitations.IsRepositorySizeLimited = sizeLimited;
                VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed = maxSize;
            }

            /// <summary>
            /// The accessors are empty, so subscribers are dropped and no change is ever raised.
            /// </summary>
            public event EventHandler<VersionLimitations> VersionLimitationsChanged { add { } remove { } }

            public VersionLimitations VersionLimitation { get; private set; }

            public IEventGenerator EventGenerator { get { return null; } }

            public Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration DefaultTransferSchedule { get { return null; } }
        }

        private sealed class FakeSizeCalculator : IRepositorySizeCalculator
        {
            private readonly ulong _total;

            public FakeSizeCalculator(ulong total)
            {
                _total = total;
            }

            /// <summary>
            /// This stays null until GetTotalSizeOfAllEligibleRepositories is called, so null
            /// proves the provider never measured.
            /// </summary>
            public bool? LastIncludeReplicationOnly { get; private set; }

            public ulong GetTotalSizeOfAllEligibleRepositories(bool includeReplicationOnly = false)
            {
                LastIncludeReplicationOnly = includeReplicationOnly;
                return _total;
            }

            /// <summary>
            /// Every other member throws NotSupportedException, so a provider that measured through
            /// any other path would fail the test.
            /// </summary>
            public ulong GetAllEligibleRepositoriesUsage(bool includeReplicationOnly = false) { throw new NotSupportedException(); }

            public ulong GetAllReplicationOnlyRepositoriesUsage() { throw new NotSupportedException(); }

            public ulong GetTotalSizeOfDvmRepositories(bool includeReplicationOnly = false) { throw new NotSupportedException(); }

            public ulong GetDvmRepositoriesUsage(bool includeReplicationOnly = false) { throw new NotSupportedException(); }

            public ulong GetTotalSizeOfPhantomRepositories() { throw new NotSupportedException(); }

            public ulong GetPhantomRepositoriesUsage() { throw new NotSupportedException(); }
        }

        [Fact]
        public void UnlimitedSizeGivesMaxValueWithoutMeasuring()
        {
            var calculator = new FakeSizeCalculator(500);
            var provider = new LicenseSpaceProvider(new FakeLimitationManager(false, 100), calculator);

            // The limit flag is false, so the 100-byte maximum and the 500-byte total must both be
            // ignored.
            Assert.Equal(ulong.MaxValue, provider.GetUnusedLicensedSpace());
            Assert.Null(calculator.LastIncludeReplicationOnly);
        }

        [Fact]
        public void LimitedSizeGivesWhatIsLeftWithoutReplicationOnlyRepositories()
        {
            var calculator = new FakeSizeCalculator(200);
            var provider = new LicenseSpaceProvider(new FakeLimitationManager(true, 500), calculator);

            // The limit is 500 and 200 are used, so 500 - 200 = 300 bytes remain.
            Assert.Equal(300UL, provider.GetUnusedLicensedSpace());
            // .Value would throw on null, so this also asserts that a measurement was taken, and
            // with false.
            Assert.False(calculator.LastIncludeReplicationOnly.Value);
        }

        [Fact]
        public void UsageOverTheLimitGivesZeroNotAWrappedNumber()
        {
            var provider = new LicenseSpaceProvider(new FakeLimitationManager(true, 100), new FakeSizeCalculator(120));

            // 100 - 120 in ulong arithmetic would wrap to ulong.MaxValue - 19; the expected 0
            // shows the result is clamped.
            Assert.Equal(0UL, provider.GetUnusedLicensedSpace());
        }
    }
}
