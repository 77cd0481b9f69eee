using System;
using System.Linq;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Rollup;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// Provides methods for validating retention policies based on license constraints.
    /// </summary>
    public sealed class RetentionPolicyRangeValidator : IRetentionPolicyRangeValidator
    {
        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IRecoveryPointsTimelineHelper _recoveryPointsTimelineHelper;

        /// <summary>
        /// Initializes a new instance of the <see cref="RetentionPolicyRangeValidator" /> class.
        /// </summary>
        /// <param name="versionLimitationManager">The version limitation manager.</param>
        /// <param name="recoveryPointsTimelineHelper">The recovery points timeline helper.</param>
        public RetentionPolicyRangeValidator(IVersionLimitationManager versionLimitationManager,
            IRecoveryPointsTimelineHelper recoveryPointsTimelineHelper)
        {
            _versionLimitationManager = versionLimitationManager;
            _recoveryPointsTimelineHelper = recoveryPointsTimelineHelper;
        }

        /// <summary>
        /// Validates the specified retention policy.
        /// </summary>
        /// <param name="policy">The policy.</param>
        /// <exception cref="ApplianceRestrictionException">Thrown when retention policy violates license constraints.</exception>
        public void ValidateRetentionPolicyRange(RetentionPolicy policy)
        {
            var rollupLimitations = _versionLimitationManager.VersionLimitation.RollupLimitations;

            // Validation applies only when rollup limitations are enabled and restrict policies to
            // the default.
            if (!rollupLimitations.IsEnabled() || !rollupLimitations.DefaultOnlyRetentionPolicy)
            {
                // Restriction is not enabled so nothing to validate.
                return;
            }

            var @default = RetentionPolicyFactory.GetDefaultRetentionPolicy();
            // One shared timestamp keeps both cutoffs measured from the same instant, so they stay
            // comparable.
            var now = DateTime.UtcNow;

            var defaultGranularityCells = _recoveryPointsTimelineHelper.GetGranularityCellsForRollup(now, DateTime.MinValue, @default);
            // The last granularity cell is taken as the oldest point the schedule keeps, so its
            // UpperBound is the cutoff; Last() throws if no cells are returned.
            var defaultCutoff = defaultGranularityCells.Last().UpperBound;
            var policyGranularityCells = _recoveryPointsTimelineHelper.GetGranularityCellsForRollup(now, DateTime.MinValue, policy);
            var policyCutoff = policyGranularityCells.Last().UpperBound;

            // A later or equal cutoff means the policy keeps no more history than the default, so
            // it passes.
            if (defaultCutoff <= policyCutoff)
            {
                return;
            }

            // Whole days only; the fraction is dropped, so a cutoff 10.9 days back reports 10.
            var daysDefault = (now - defaultCutoff).Days;
            var days = (now - policyCutoff).Days;
            // The proposed policy's day count comes first, then the default's, matching the
            // localized message's placeholders.
            var message = SafeFormatter.Format(RollupLocalization.Culture,
                RollupLocalization.RetentionPolicyIsBeyondLicenseConstraints, days,
                daysDefault);

            throw new ApplianceRestrictionException(message);
        }
    }
}
