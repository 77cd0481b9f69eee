namespace Replay.Core.Implementation.Rollup
{
    using System;
    using Replay.Core.Contracts.Rollup;

    /// <summary>
    /// Makes the default retention policy: keep all recovery points for 3 days, one per hour for
    /// 2 days, one per day for 4 days, one per week for 3 weeks and one per month for 2 months;
    /// none is kept per year and outdated points are not relocated.
    /// </summary>
    public static class RetentionPolicyFactory
    {
        /// <summary>
        /// Returns a new instance each time, so callers may change it.
        /// </summary>
        public static RetentionPolicy GetDefaultRetentionPolicy()
        {
            return new RetentionPolicy
            {
                KeepAll = Duration(true, 3, RetentionUnit.Days),
                KeepOnePerHour = Duration(true, 2, RetentionUnit.Days),
                KeepOnePerDay = Duration(true, 4, RetentionUnit.Days),
                KeepOnePerWeek = Duration(true, 3, RetentionUnit.Weeks),
                KeepOnePerMonth = Duration(true, 2, RetentionUnit.Months),
                KeepOnePerYear = Duration(false, 1, RetentionUnit.Years),
            };
        }

        private static RetentionDuration Duration(bool enabled, int quantity, RetentionUnit unit)
        {
            return new RetentionDuration { Enabled = enabled, Quantity = quantity, Unit = unit };
        }
    }
}
