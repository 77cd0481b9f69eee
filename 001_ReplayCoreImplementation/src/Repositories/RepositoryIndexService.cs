/*
 * Looks up a batch of record keys on the dedupe volume and takes references on the records that
 * exist. The volume fills recordIds for the keys, misses go to the callback one by one, and
 * matches get their references raised together in one call.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// <see cref="IRepositoryIndexService"/> over the dedupe volume of a DVM repository: the keys
    /// are matched by the volume, and each record found gets one more reference for the index
    /// entry that will point at it.
    /// </summary>
    public class RepositoryIndexService : IRepositoryIndexService
    {
        private readonly IDedupeVolume _volume;

        public RepositoryIndexService(IDedupeVolume volume)
        {
            if (volume == null)
            {
                throw new ArgumentNullException(nameof(volume));
            }

            _volume = volume;
        }

        public void LookupOrCreateIndexes<T>(
            Action<ulong, T, int> cacheMissCallback,
            IFileVersionIndexWriter indexWriter,
            uint recordCount,
            IBuffer<ulong> recordIds,
            IBuffer<byte> recordKeys,
            IBuffer<T> recordState)
            where T : struct
        {
            // An empty batch returns before any call to the volume.
            if (recordCount == 0)
            {
                return;
            }

            // Blocks on the task and disposes its result at once; afterwards the loop reads a 0 id
            // as a key with no match.
            using (_volume.StartMatchKeys(recordKeys, recordIds, recordCount, null).Result)
            {
            }

            var found = new List<ulong>();
            for (var index = 0; index < recordCount; index++)
            {
                var recordId = recordIds.Block[recordIds.StartingOffset + index];
                if (recordId != 0)
                {
                    found.Add(recordId);
                    continue;
                }

                if (cacheMissCallback != null)
                {
                    var state = recordState != null ? recordState.Block[recordState.StartingOffset + index] : default(T);
                    // The callback gets 0 as the id and the index within the batch, with default
                    // state when no state buffer is given.
                    cacheMissCallback(0, state, index);
                }
            }

            // Example: ids [7, 0, 9] give one callback for index 1 and one reference call over [7,
            // 9]; all zeros skip this call.
            if (found.Count > 0)
            {
                using (_volume.StartIncrementRefs(found.ToArray(), (uint)found.Count, null, false).Result)
                {
                }
            }
        }
    }
}
