/*
 * Computes which blocks of a master volume must be sent to a slave by comparing the master's
 * allocated-block bitmap with the slave's bitmap. It then streams the mount's index entries that
 * fall in the chosen blocks. Both calculators turn each bitmap into an ordered list of extents
 * (start index and length) with GetExtents(0L) and set ranges in a new SparseBitmap sized like the
 * master bitmap. EnumerateEntries checks each index entry against the result's extents through
 * FindExtentForIndex, which keeps a cursor into a linked list of extents and moves it forward or
 * backward using IndexInExtent. SaveBitmaps writes both inputs to temporary files and logs their
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// A helper class for bitmap manipulations
    /// </summary>
    static class BitmapManipulationHelper
    {
        /// <summary>
        /// Calculates blocks to transfer
        /// </summary>
        /// <param name="volumeAllocatedBlocks">Master bitmap</param>
        /// <param name="blocksOnSlave">Slace bitmap</param>
        /// <returns>Bitmap that represents blocks that need to be sent over the network</returns>
        public static IBitmap CalculateBlocksToTransfer(IBitmap volumeAllocatedBlocks, IBitmap blocksOnSlave)
        {
            // Merges the two extent lists in one pass, with masterIndex and slaveIndex as cursors.
            // A master extent that a slave extent matches exactly is skipped. Where slave extents
            // lie inside a master extent, only the gaps around them are set. A master extent with
            // no slave extent inside it is set whole, and once the slave list runs out every
            // remaining master extent is set. Example: master extent Index 0 Length 10 and one
            // slave extent Index 3 Length 4 give bits 0 to 2 and 7 to 9.
            var result = new SparseBitmap(volumeAllocatedBlocks.Count);

            var allMasterBlocks = volumeAllocatedBlocks.GetExtents(0L);
            var allSlaveBlocks = blocksOnSlave.GetExtents(0L);

            int masterIndex = 0, slaveIndex = 0;
            // Start of a pending uncovered tail, set when a slave extent ends before its master
            // extent ends; Zero clears it once the range up to an extent end or the next slave
            // extent's start has been written.
            ulong? leftoverIndex = null; // Anicipated start
            ulong? leftoverLength = null; // Anicipated length
            IndexLengthPair lastProcessedMasterBlock = null;
            // Stays true while slave extents remain to compare; once false, the outer loop sets
            // master extents whole without comparing.
            bool needShouldSendLeftoverInCaseMatchMasterCurrent = true;
            // False until the first exact match or inner overlap; while false, each inner pass
            // sets the whole previous master extent again when there is one.
            bool leftoverHasBeenProcessed = false; // To remove endless looping

            while (true)
            {
                // Verify if there is a chance to send left over if any
                if (!needShouldSendLeftoverInCaseMatchMasterCurrent && leftoverIndex.HasValue)
                {
                    // Reached only after the slave list ran out with a tail pending. The tail is
                    // closed at the end of lastProcessedMasterBlock and that extent is finished,
                    // so masterIndex advances. In the worked example this sets bits 7 to 9.
                    System.Diagnostics.Debug.Assert(lastProcessedMasterBlock != null, "This cannot be null here");
                    leftoverLength = (lastProcessedMasterBlock.Index + lastProcessedMasterBlock.Length) - leftoverIndex;
                    result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                    Zero(ref leftoverIndex, ref leftoverLength);
                    ++masterIndex;
                }

                // Stop if all master blocks are enumerated
                if (masterIndex >= allMasterBlocks.Count)
                {
                    break;
                }

                // previousBlock keeps the extent handled before this one, so a tail still pending
                // from it can be closed at its end.
                var previousBlock = lastProcessedMasterBlock;
                lastProcessedMasterBlock = allMasterBlocks[masterIndex];

                // With no slave extents left, the master extent is set whole and the inner loop
                // below does not run.
                if (!needShouldSendLeftoverInCaseMatchMasterCurrent)
                {
                    result.SetRange(lastProcessedMasterBlock.Index, lastProcessedMasterBlock.Length, true);
                    ++masterIndex;
                }

                // Stays true until a slave extent inside this master extent has been handled;
                // later branches use it to tell whether gaps of this extent were already written.
                bool first = true;
                while (needShouldSendLeftoverInCaseMatchMasterCurrent)
                {
                    if (slaveIndex >= allSlaveBlocks.Count)
                    {
                        needShouldSendLeftoverInCaseMatchMasterCurrent = false;  // Nothing to analyze anymore
                        break;
                    }

                    var slaveBlock = allSlaveBlocks[slaveIndex];

                    // True only when the slave extent lies wholly inside the master extent, not
                    // when they merely intersect.
                    bool overlaps = (slaveBlock.Index >= lastProcessedMasterBlock.Index) && (slaveBlock.Index + slaveBlock.Length <= lastProcessedMasterBlock.Index + lastProcessedMasterBlock.Length);

                    if (!leftoverHasBeenProcessed)
                    {
                        if (previousBlock != null)
                        {
                            result.SetRange(previousBlock.Index, previousBlock.Length, true);
                        }
                    }

                    // Exact match: a tail pending from the previous extent is closed at that
                    // extent's end, nothing of this extent is sent, and both cursors advance.
                    if ((slaveBlock.Index == lastProcessedMasterBlock.Index) && (slaveBlock.Length == lastProcessedMasterBlock.Length))
                    {
                        // Blocks match
                        if (previousBlock != null && leftoverIndex.HasValue)
                        {
                            leftoverLength = (previousBlock.Index + previousBlock.Length) - leftoverIndex;
                            result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                            Zero(ref leftoverIndex, ref leftoverLength);
                        }

                        ++masterIndex;
                        ++slaveIndex;
                        leftoverHasBeenProcessed = true;
                        break;
                    }
                    else if (overlaps)
                    {
                        // Slave block might have had only leftover blocks zeroed therefore master block start index and length are different
                        if (slaveBlock.Index > lastProcessedMasterBlock.Index)
                        {
                            // First slave extent starting inside this master extent: the gap from
                            // the master start to the slave start is sent, and an early slave end
                            // becomes the start of a new tail. For master Index 0 Length 10 and
                            // slave Index 3 Length 4, bits 0 to 2 are set and the tail starts at
                            // 7.
                            if (first)
                            {
                                if (previousBlock != null && leftoverIndex.HasValue)
                                {
                                    leftoverLength = (previousBlock.Index + previousBlock.Length) - leftoverIndex;
                                    result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                                    Zero(ref leftoverIndex, ref leftoverLength);
                                }

                                // Data offset has been zeroed on slave
                                leftoverIndex = lastProcessedMasterBlock.Index;
                                leftoverLength = slaveBlock.Index - lastProcessedMasterBlock.Index;
                                result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                                Zero(ref leftoverIndex, ref leftoverLength);
                                first = false;
                                leftoverHasBeenProcessed = true;

                                if (slaveBlock.Index + slaveBlock.Length < lastProcessedMasterBlock.Index + lastProcessedMasterBlock.Length)
                                {
                                    leftoverIndex = slaveBlock.Index + slaveBlock.Length;
                                }

                                ++slaveIndex;
                            }
                            else
                            {
                                // No leftover case
                                System.Diagnostics.Debug.Assert(!first, "This should be false here");
                                System.Diagnostics.Debug.Assert(leftoverIndex.HasValue, "This should have value here");
                                System.Diagnostics.Debug.Assert(!leftoverLength.HasValue, "This should not have value here");
                                // Later slave extent inside the same master extent: the gap from
                                // the previous slave extent's end to this one's start is sent.
                                // Example: master Index 0 Length 10 with slave extents Index 3
                                // Length 2 and Index 7 Length 1 give gaps 0 to 2, then 5 to 6,
                                // with a tail from 8.
                                leftoverLength = slaveBlock.Index - leftoverIndex;
                                result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                                Zero(ref leftoverIndex, ref leftoverLength);
                                leftoverHasBeenProcessed = true;
                                if (slaveBlock.Index + slaveBlock.Length < lastProcessedMasterBlock.Index + lastProcessedMasterBlock.Length)
                                {
                                    leftoverIndex = slaveBlock.Index + slaveBlock.Length;
                                }
                                ++slaveIndex;
                            }
                        }
                        else if (slaveBlock.Length < lastProcessedMasterBlock.Length)
                        {
                            // Data offset has been partially zeroed on slave
                            if (previousBlock != null && leftoverIndex.HasValue)
                            {
                                // Slave extent starts at the master start but is shorter, so
                                // nothing before it is sent and its end starts a tail. For master
                                // Index 0 Length 10 and slave Index 0 Length 6, the tail from 6 is
                                // later closed at 10.
                                leftoverLength = (previousBlock.Index + previousBlock.Length) - leftoverIndex;
                                result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                                Zero(ref leftoverIndex, ref leftoverLength);
                            }

                            leftoverIndex = slaveBlock.Index + slaveBlock.Length;
                            leftoverHasBeenProcessed = true;
                            first = false;
                            ++slaveIndex;
                        }                        
                    }
                    else if (slaveBlock.Index + slaveBlock.Length <= lastProcessedMasterBlock.Index)
                    {
                        // The slave extent lies wholly before this master extent and matches nothing here
                        ++slaveIndex;
                    }
                    else
                    {
                        // Non-zero data on the slave is different from what is on the master
                        if (leftoverIndex.HasValue)
                        {
                            // A pending tail is closed at the end of the extent it belongs to: the
                            // previous master extent when no slave extent was handled inside the
                            // current one, otherwise the current one.
                            var leftoverBlock = first ? previousBlock : lastProcessedMasterBlock;
                            leftoverLength = (leftoverBlock.Index + leftoverBlock.Length) - leftoverIndex;
                            result.SetRange(leftoverIndex.Value, leftoverLength.Value, true);
                            Zero(ref leftoverIndex, ref leftoverLength);
                        }

                        // No slave extent matched inside this master extent, so it is sent whole
                        if (first)
                        {
                            result.SetRange(lastProcessedMasterBlock.Index, lastProcessedMasterBlock.Length, true);
                        }

                        // A slave extent that starts before this master extent ends is consumed
                        // here; one that starts after it is kept for comparison with the next
                        // master extent.
                        if (slaveBlock.Index < lastProcessedMasterBlock.Index + lastProcessedMasterBlock.Length)
                        {
                            ++slaveIndex;
                        }
                        ++masterIndex;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates blocks to transfer
        /// </summary>
        /// <param name="volumeAllocatedBlocks">Master bitmap</param>
        /// <param name="blocksOnSlave">Slace bitmap</param>
        /// <returns>Bitmap that represents blocks that need to be sent over the network</returns>
        public static IBitmap CalculateBlocksToTransferSimplified(IBitmap volumeAllocatedBlocks, IBitmap blocksOnSlave)
        {
            // Compares extents by position, pairing the i-th master extent with the i-th slave
            // extent. Identical pairs are skipped. At the first difference the differing part is
            // set and execBit turns on, after which every later master extent is set whole without
            // comparing. Master extents beyond the end of the slave list are set whole as well.
            var result = new SparseBitmap(volumeAllocatedBlocks.Count);

            var allMasterBlocks = volumeAllocatedBlocks.GetExtents(0L);
            var allSlaveBlocks = blocksOnSlave.GetExtents(0L);

            bool execBit = false;

            for (int i = 0; i < allMasterBlocks.Count; i++)
            {
                var masterBlock = allMasterBlocks[i];

                if (execBit)
                {
                    result.SetRange(masterBlock.Index, masterBlock.Length, true);
                    continue;
                }

                if (allSlaveBlocks.Count <= i)
                {
                    result.SetRange(masterBlock.Index, masterBlock.Length, true);
                    execBit = true;
                    continue;
                }

                var slaveBlock = allSlaveBlocks[i];

                if (slaveBlock.Index == masterBlock.Index)
                {
                    if (slaveBlock.Length != masterBlock.Length)
                    {
                        // Data offset has been partially zeroed on slave
                        var leftoverIndex = slaveBlock.Index + slaveBlock.Length;
                        // Same start, different length: only the master part past the slave
                        // extent's end is set. For example, master Index 0 Length 10 with slave
                        // Index 0 Length 6 sets bits 6 to 9.
                        var leftoverLength = masterBlock.Length - slaveBlock.Length;

                        result.SetRange(leftoverIndex, leftoverLength, true);
                        execBit = true;
                        continue;
                    }

                    // Blocks match, continue
                    continue;
                }

                // Different start: the whole master extent is sent.
                result.SetRange(masterBlock.Index, masterBlock.Length, true);
                execBit = true;
            }

            return result;
        }


        /// <summary>
        /// Writes each bitmap with its Save method to a file named after a new temporary file path
        /// plus "-master" or "-slave", and logs both paths.
        /// </summary>
        public static void SaveBitmaps(IBitmap volumeAllocatedBlocks, IBitmap blocksOnSlave)
        {
            var file = Path.GetTempFileName();
            var masterFile = file + "-master";
            var slaveFile = file + "-slave";

            using (var stream = File.OpenWrite(masterFile))
            {
                volumeAllocatedBlocks.Save(stream);
            }
            _logger.Debug("Master bitmap has been saved to file '{0}'", masterFile);
            using (var stream = File.OpenWrite(slaveFile))
            {
                blocksOnSlave.Save(stream);
            }
            _logger.Debug("Slave bitmap has been saved to file '{0}'", slaveFile);
        }

        /// <summary>
        /// Lazily yields the mount's index entries whose Item1 lies in a set range of
        /// bitmapToEnumerate. When its set-bit count equals that of volumeAllocatedBlocks, every
        /// entry is yielded unfiltered; only the counts are compared, not the bit positions. When
        /// no bits are set, nothing is yielded.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "FindExtentForIndex", Justification = "This is method name")]
        public static IEnumerable<Tuple<ulong, ulong>> EnumerateEntries(IVolumeImageReadOnlyRawMount mount, IBitmap bitmapToEnumerate, IBitmap volumeAllocatedBlocks)
        {
            var entriesToSend = bitmapToEnumerate.CountSetBits();
            if (entriesToSend == volumeAllocatedBlocks.CountSetBits())
            {
                // Full replication is about to happen
                foreach (var tuple in mount.GetIndexEntries())
                {
                    yield return tuple;
                }
            }
            else if (bitmapToEnumerate.CountSetBits() > 0)
            {
                // A linked list lets FindExtentForIndex step both forward and backward from the
                // cursor node, which starts at the first extent.
                var allBitmapExtentsLinkedList = new LinkedList<IndexLengthPair>(bitmapToEnumerate.GetExtents(0L));
                var currentNode = allBitmapExtentsLinkedList.First;

                ulong entriesProcessed = 0;

                foreach (var entry in mount.GetIndexEntries())
                {
                    if (FindExtentForIndex(ref currentNode, entry.Item1))
                    {
                        ++entriesProcessed;

                        yield return entry;
                    }
                }

                // Each set bit must account for exactly one yielded entry. This check runs only
                // when the caller enumerates to the end, after all matching entries have already
                // been yielded.
                if (entriesProcessed != entriesToSend)
                {
                    throw new InvalidOperationException("Not all index entries were sent because of a defect in FindExtentForIndex method. Definitely, this is data corruption on slave");
                }

                yield break;
            }
        }

        /// <summary>
        /// Reports whether index lies in any extent, starting at the cursor node and walking toward
        /// the index: forward while the extent lies before it, backward while it lies after. A walk
        /// stops once it passes the index, which assumes the extents are in ascending order. The
        /// cursor moves only on a hit. Example: with the cursor on Index 0 Length 4 and Index 10
        /// Length 5 next, index 12 moves the cursor to the second extent, while index 7 returns
        /// false and leaves the cursor in place.
        /// </summary>
        private static bool FindExtentForIndex(ref LinkedListNode<IndexLengthPair> node, ulong index)
        {
            var indexInExtent = IndexInExtent(node.Value, index);

            if (indexInExtent == 0)
            {
                return true;
            }

            var currentNode = node;

            if (indexInExtent == 1)
            {
                while (currentNode != null)
                {
                    currentNode = currentNode.Next;
                    if (currentNode != null)
                    {
                        indexInExtent = IndexInExtent(currentNode.Value, index);

                        if (indexInExtent == 0)
                        {
                            node = currentNode;
                            return true;
                        }
                        if (indexInExtent == -1)
                        {
                            break;
                        }
                    }
                }
            }
            else if (indexInExtent == -1)
            {
                while (currentNode != null)
                {
                    currentNode = currentNode.Previous;
                    if (currentNode != null)
                    {
                        indexInExtent = IndexInExtent(currentNode.Value, index);

                        if (indexInExtent == 0)
                        {
                            node = currentNode;
                            return true;
                        }
                        if (indexInExtent == 1)
                        {
                            break;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when index is inside [Index, Index + Length), -1 when it is before the extent,
        /// and 1 when it is at or after the extent's end.
        /// </summary>
        private static int IndexInExtent(IndexLengthPair extent, ulong index)
        {
            if (index >= extent.Index && index < extent.Index + extent.Length)
            {
                return 0;
            }

            if (index < extent.Index)
            {
                return -1;
            }

            if (index >= extent.Index + extent.Length)
            {
                return 1;
            }

            return 1;
        }


        /// <summary>
        /// Clears a tail's start and length together; null start means no tail is pending.
        /// </summary>
        private static void Zero(ref ulong? i, ref ulong? l)
        {
            i = null;
            l = null;
        }

        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
