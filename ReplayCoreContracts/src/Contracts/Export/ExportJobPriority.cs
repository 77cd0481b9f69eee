namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The place of an export in the queue: lower values run first, first in first out within one value.
    /// </summary>
    public enum ExportJobPriority
    {
        /// <summary>A one-time export a person asked for; it goes before the scheduled ones.</summary>
        Immediate = 0,

        /// <summary>A virtual standby export after a transfer.</summary>
        Normal = 1,
    }
}
