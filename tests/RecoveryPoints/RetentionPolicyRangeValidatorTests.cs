/*
 * Tests the retention policy range validator. A fake limitation manager sets two rollup limitation
 * flags: Enabled, and DefaultOnlyRetentionPolicy. The tests also pin down the shape of the default
 * policy. Each call to the factory builds a new object, so tests can mutate default policies
 * without affecting one another.
 */
using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RetentionPolicyRangeValidatorTests
    {
        /// <summary>
        /// Only VersionLimitation carries data. The event accessors do nothing, and EventGenerator
        /// and DefaultTransferSchedule return null.
        /// </summary>
        private sealed class FakeLimitationManager : IVersionLimitationManager
        {
            public FakeLimitationManager(bool enabled, bool defaultOnly)
            {
                VersionLimitation = new VersionLimitations();
                VersionLimitation.RollupLimitations = new RollupLimitations { Enabled = enabled, DefaultOnlyRetentionPolicy = defaultOnly };
            }

            public event EventHandler<VersionLimitations> VersionLimitationsChanged { add { } remove { } }

            public VersionLimitations VersionLimitation { get; private set; }

            public IEventGenerator EventGenerator { get { return null; } }

            public Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration DefaultTransferSchedule { get { return null; } }
        }

        /// <summary>
        /// Takes the default policy and enables a five-year KeepOnePerYear. The default has
        /// KeepOnePerYear disabled, so this policy reaches further than the default.
        /// </summary>
        private static RetentionPolicy LongerThanDefault()
        {
            var policy = RetentionPolicyFactory.GetDefaultRetentionPolicy();
            policy.KeepOnePerYear = new RetentionDuration { Enabled = true, Quantity = 5, Unit = RetentionUnit.Years };
            return policy;
        }

        [Fact]
        public void DefaultPolicyKeepsThreeDaysOfEveryPoint()
        {
            var policy = RetentionPolicyFactory.GetDefaultRetentionPolicy();

            Assert.True(policy.KeepAll.Enabled);
            Assert.Equal(3, policy.KeepAll.Quantity);
            Assert.Equal(RetentionUnit.Days, policy.KeepAll.Unit);
            Assert.False(policy.KeepOnePerYear.Enabled);
            // NotSame shows that each call returns a new policy, which is why the other tests can
            // change their copy.
            Assert.NotSame(policy, RetentionPolicyFactory.GetDefaultRetentionPolicy());
        }

        [Fact]
        public void LongerPolicyIsRejectedWhenOnlyTheDefaultIsAllowed()
        {
            var validator = new RetentionPolicyRangeValidator(new FakeLimitationManager(true, true), new RecoveryPointsTimelineHelper());

            Assert.Throws<ApplianceRestrictionException>(() => validator.ValidateRetentionPolicyRange(LongerThanDefault()));
        }

        [Fact]
        public void DefaultOrShorterPolicyPasses()
        {
            var validator = new RetentionPolicyRangeValidator(new FakeLimitationManager(true, true), new RecoveryPointsTimelineHelper());
            var shorter = RetentionPolicyFactory.GetDefaultRetentionPolicy();
            // Turning off one part of the default must not count as going past the default.
            shorter.KeepOnePerMonth.Enabled = false;

            // No exception is the pass condition for both calls.
            validator.ValidateRetentionPolicyRange(RetentionPolicyFactory.GetDefaultRetentionPolicy());
            validator.ValidateRetentionPolicyRange(shorter);
        }

        [Fact]
        public void NothingIsCheckedWithoutTheLimitation()
        {
            // Limitation disabled but default-only set: the longer policy passes, so
            // DefaultOnlyRetentionPolicy has no effect on its own.
            var validator = new RetentionPolicyRangeValidator(new FakeLimitationManager(false, true), new RecoveryPointsTimelineHelper());

            validator.ValidateRetentionPolicyRange(LongerThanDefault());
        }
    }
}
