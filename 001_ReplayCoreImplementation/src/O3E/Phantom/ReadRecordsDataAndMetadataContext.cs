using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.O3E.Phantom
{
   /// <summary>
   /// This class holds read data and metadata context
   /// </summary>
   public class ReadRecordsDataAndMetadataContext : IReadRecordsDataAndMetadataContext
   {
      /// <summary>
      /// Get/set the number of records that has been read last time
      /// </summary>
      public uint RecordsReadLastTime { get; set; }

      /// <summary>
      /// Get/set extent array
      /// </summary>
      [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "They should")]
      public IndexLengthPair[] AllocatedExtents { get; set; }

      /// <summary>
      /// Current extent index
      /// </summary>
      public long CurrentExtentIndex { get; set; }

      /// <summary>
      /// Get/set current extent offset
      /// </summary>
      public ulong CurrentExtentOffset { get; set; }

      /// <summary>
      /// Get/set totally read bloscks count so far
      /// </summary>
      public ulong TotallyReadBlocks { get; set; }

      /// <summary>
      /// Get/set blocks to read count
      /// </summary>
      public ulong BlocksToReadCount { get; set; }

      /// <summary>
      /// Get/set extents count
      /// </summary>
      public ulong AllocatedExtentsCount { get; set; }

      /// <summary>
      /// Clone this instance
      /// </summary>
      /// <returns>new object instance</returns>
      public object Clone()
      {
         // Shallow copy: AllocatedExtents is the same array instance in both objects, so changing
         // its elements through either one shows in the other; all other fields are value copies
         // and progress independently.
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
