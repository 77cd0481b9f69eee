namespace Replay.Core.Implementation.O3E
{
#if CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
#endif

  using System;

  using Replay.Core.Contracts.RecoveryPoints;

  using Replay.Common.Containers.Contracts.Collections;

  /// <summary>Cache of last reading state. </summary>
  public class ReadRecordsDataAndMetadataContext : IReadRecordsDataAndMetadataContext, ICloneable
  {
    public uint RecordsReadLastTime { get; set; }

#if CODE_ANALYSIS
    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "They should")]
#endif
    public IndexLengthPair[] AllocatedExtents { get; set; }

    public long CurrentExtentIndex { get; set; }

    public ulong CurrentExtentOffset { get; set; }

    public ulong TotallyReadBlocks { get; set; }

    public ulong BlocksToReadCount { get; set; }

    public ulong AllocatedExtentsCount { get; set; }

    public object Clone()
    {
      return new ReadRecordsDataAndMetadataContext
      {
        AllocatedExtents = AllocatedExtents,
        CurrentExtentIndex = CurrentExtentIndex,
        CurrentExtentOffset = CurrentExtentOffset,
        RecordsReadLastTime = RecordsReadLastTime,
        TotallyReadBlocks = TotallyReadBlocks,
        AllocatedExtentsCount = AllocatedExtentsCount,
        BlocksToReadCount = BlocksToReadCount
      };
    }
  }
}
