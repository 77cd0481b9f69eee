namespace Replay.Core.Contracts.Rollup
{
    using System;

    /// <summary>
    /// Checks a retention policy against the limits of the licence (editions that may keep no more
    /// history than the default policy).
    /// </summary>
    public interface IRetentionPolicyRangeValidator
    {
        /// <summary>
        /// Throws <c>ApplianceRestrictionException</c> when the policy keeps recovery points longer than the licence allows.
        /// </summary>
        void ValidateRetentionPolicyRange(RetentionPolicy policy);
    }
}
