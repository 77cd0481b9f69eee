namespace Replay.Core.Contracts.Rollup
{
    using System;

    /// <summary>
    /// The unit of the cells of a granularity interval; the values follow the periods of the retention policy.
    /// </summary>
    public enum GranularityCellDurationUnit
    {
        /// <summary>
        /// Every recovery point is kept: the cells have no length.
        /// </summary>
        None = 0,

        Hour = 1,

        Day = 2,

        Week = 3,

        Month = 4,

        Year = 5
    }
}
