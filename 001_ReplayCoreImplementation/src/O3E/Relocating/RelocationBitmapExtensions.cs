using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation.O3E.Relocating
{
    /// <summary>
    /// The block calculations of the relocation, in the form the relocators call them: the replication's bitmap
    /// helpers (blocks still to move, given the blocks the target already holds).
    /// </summary>
    internal static class RelocationBitmapExtensions
    {
        public static IBitmap CalculateBlocksToTransfer(this IBitmap allocatedBlocks, IBitmap blocksOnTarget)
        {
            return BitmapManipulationHelper.CalculateBlocksToTransfer(allocatedBlocks, blocksOnTarget);
        }

        public static IBitmap CalculateBlocksToTransferSimplified(this IBitmap allocatedBlocks, IBitmap blocksOnTarget)
        {
            return BitmapManipulationHelper.CalculateBlocksToTransferSimplified(allocatedBlocks, blocksOnTarget);
        }

        public static void SaveBitmaps(this IBitmap allocatedBlocks, IBitmap blocksOnTarget)
        {
            BitmapManipulationHelper.SaveBitmaps(allocatedBlocks, blocksOnTarget);
        }

        public static IEnumerable<Tuple<ulong, ulong>> EnumerateEntries(this IVolumeImageReadOnlyRawMount mount, IBitmap bitmapToEnumerate, IBitmap allocatedBlocks)
        {
            return BitmapManipulationHelper.EnumerateEntries(mount, bitmapToEnumerate, allocatedBlocks);
        }
    }
}
