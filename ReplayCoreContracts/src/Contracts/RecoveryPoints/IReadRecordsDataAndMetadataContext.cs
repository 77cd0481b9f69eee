namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    public interface IReadRecordsDataAndMetadataContext
    {
        /// <summary>
        /// Gets the number of records the last read of the raw records put into the buffers.
        /// </summary>
        uint RecordsReadLastTime { get; }
    }
}
