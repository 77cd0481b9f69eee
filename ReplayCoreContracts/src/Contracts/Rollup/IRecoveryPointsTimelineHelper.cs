namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Cuts the timeline of recovery points into the intervals and cells a retention policy gives.
    /// </summary>
    public interface IRecoveryPointsTimelineHelper
    {
        IList<GranularityInterval> GetGranularityIntervals(DateTime newestRecoveryPointTimestamp, RetentionPolicy retentionPolicy);

        IList<GranularityCell> GetGranularityCellsForRollup(DateTime newestRecoveryPointTimestamp, DateTime oldestRecoveryPointTimestamp, RetentionPolicy retentionPolicy);
    }
}
