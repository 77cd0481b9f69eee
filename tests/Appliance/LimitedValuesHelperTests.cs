/*
 * Tests that LimitedValuesHelper reports constraint states only for limitations that are enabled.
 * The helper reads them from a faked limitation manager whose property reads are recorded. The
 * tests pass null for the helper's other three dependencies.
 */
using Replay.Core.Contracts.Limitation;
using Replay.Core.Implementation.Limitation;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class LimitedValuesHelperTests
    {
        [Fact]
        public void OnlyEnabledLimitationsAreReportedAndLogTruncationCoversExchangeAndSql()
        {
            var limitations = new VersionLimitations();
            limitations.LogTruncationLimitations.Enabled = true;
            limitations.LogTruncationLimitations.IsForceExchangeLogTruncationPermitted = true;
            var manager = new Fake<IVersionLimitationManager>().Returns("get_VersionLimitation", limitations);
            var helper = new LimitedValuesHelper(null, null, null, manager.Object);

            // Only log truncation is enabled, and it covers both Exchange and SQL, so
            // Attachability drops out and two states remain.
            var states = helper.GetConstraintStates(new[] { ConstraintTypeDefinition.Exchange, ConstraintTypeDefinition.SQL, ConstraintTypeDefinition.Attachability });

            Assert.Equal(2, states.Count);
            // Only the Exchange force-truncation permission is set, so the two reported states
            // must differ.
            Assert.NotEqual(states[0].CurrentState, states[1].CurrentState);
        }

        [Fact]
        public void NoConstraintsAskedReadsNothing()
        {
            var manager = new Fake<IVersionLimitationManager>();
            var helper = new LimitedValuesHelper(null, null, null, manager.Object);

            Assert.Empty(helper.GetConstraintStates(null));
            // A null constraint list returns an empty result without reading the manager at all,
            // not even its VersionLimitation getter.
            Assert.Empty(manager.Calls);
        }
    }
}
