/*
 * Flag values that can be combined. ALL selects the five statistics, reset and log output, but not
 * console or event log output, nor the constant-value or report flags.
 */
using System;

namespace Replay.Logging
{
    /// <summary>
    /// What a performance counter keeps and where it reports.
    /// </summary>
    [Flags]
    public enum CounterFlags
    {
        None = 0,
        Count = 1,
        Sum = 2,
        Min = 4,
        Max = 8,
        Average = 16,
        CanBeReset = 32,
        ConsoleOutput = 64,
        LogOutput = 128,
        EventLogOutput = 256,
        StatWithConstantRecordValue = 512,
        StatWithConstantBaseValue = 1024,
        ReportRecordCount = 2048,
        ReportRecordAverage = 4096,
        ReportMaximumRecordValue = 8192,
        ReportBaseValueAverage = 16384,
        ALL = Count | Sum | Min | Max | Average | CanBeReset | LogOutput
    }
}
