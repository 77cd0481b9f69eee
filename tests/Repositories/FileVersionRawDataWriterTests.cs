/*
 * Drives FileVersionRawDataWriter.StartWriteKeys with three 48-byte dedupe keys, using fakes for
 * the dedupe volume, index writer, buffer service and repository. The volume's key matching gives
 * each key a record id, or zero when the key is unknown, and the RepositoryIndexService built over
 * that volume passes the matches on. Ids that were found get their references incremented, and
 * every key's id, zeros included, is written to the index at its offset. The callback receives the
 * position of each unknown key. The fakes record what they receive so the test can check all three
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// Writing replicated records by their dedupe keys: records the repository holds are referenced from the index,
    /// the others are asked for.
    /// </summary>
    public class FileVersionRawDataWriterTests
    {
        [Fact]
        public void KnownKeysAreReferencedAndIndexedAndUnknownOnesAreAskedFor()
        {
            // Lookup uses only the first byte of each key: keys starting with 1 and 3 are held as
            // records 101 and 103, and 2 is not held.
            var stored = new Dictionary<byte, ulong> { { 1, 101 }, { 3, 103 } };
            var referenced = new List<ulong>();
            var volume = new Fake<IDedupeVolume>()
                .On("StartMatchKeys", args =>
                {
                    var keys = (IBuffer<byte>)args[0];
                    var ids = (IBuffer<ulong>)args[1];
                    // args[2] is the record count passed as a uint. Each key is 48 bytes long, so
                    // key i starts at byte i * 48 past the buffer's starting offset.
                    for (var i = 0; i < (uint)args[2]; i++)
                    {
                        ulong id;
                        // Unknown keys get id 0, so the three test keys fill the ids 101, 0 and
                        // 103.
                        ids.Block[ids.StartingOffset + i] = stored.TryGetValue(keys.Block[keys.StartingOffset + i * 48], out id) ? id : 0;
                    }

                    return Task.FromResult(new Fake<IMatchKeysResult>().Object);
                })
                .On("StartIncrementRefs", args =>
                {
                    // Only the first args[1] entries of the id array count, so any spare slots in
                    // a larger array are ignored.
                    referenced.AddRange(((ulong[])args[0]).Take((int)(uint)args[1]));
                    return Task.FromResult(new Fake<IIncrementRefsResult>().Object);
                });
            var written = new List<Tuple<ulong, ulong>>();
            var indexWriter = new Fake<IFileVersionIndexWriter>().On("WriteIndexBlock", args =>
            {
                var ids = (IBuffer<ulong>)args[0];
                var offsets = (IBuffer<ulong>)args[1];
                for (var i = 0; i < (uint)args[2]; i++)
                {
                    // Pairs each offset with the id at the same position, which is the form the
                    // final assertion compares.
                    written.Add(Tuple.Create(offsets.Block[i], ids.Block[ids.StartingOffset + i]));
                }

                return null;
            });
            // With 64 records per buffer, the three keys fit in one batch; the ids buffers have 64
            // slots to match.
            var bufferService = new Fake<IBufferService>()
                .Returns("get_RecordsPerBuffer", 64U)
                .On("GetRecordIdsBuffer", _ => new AdHocBuffer<ulong>(new ulong[64]));
            var repository = new Fake<IDvmRepositoryInternal>()
                .Returns("get_BufferService", bufferService.Object)
                .Returns("get_IndexService", new RepositoryIndexService(volume.Object));
            // Three keys whose first bytes are 1, 2 and 3; all their other bytes stay zero.
            var keysBlock = new byte[3 * 48];
            keysBlock[0] = 1;
            keysBlock[48] = 2;
            keysBlock[96] = 3;
            var missing = new List<int>();

            using (var writer = new FileVersionRawDataWriter(repository.Object, indexWriter.Object))
            {
                // Offsets 10, 11 and 12 belong to the three keys in order. The callback collects
                // the index of each key that is asked for, and Wait blocks until the write has
                // finished inside the writer's using block.
                writer.StartWriteKeys<int>(new AdHocBuffer<byte>(keysBlock), new AdHocBuffer<ulong>(new ulong[] { 10, 11, 12 }), null,
                    (_, state, index) => missing.Add(index), 3).Wait();
            }

            // Only key 2, at position 1, is unknown; ids 101 and 103 gain references, and offset
            // 11 is indexed with id 0.
            Assert.Equal(new[] { 1 }, missing);
            Assert.Equal(new ulong[] { 101, 103 }, referenced);
            Assert.Equal(new[] { Tuple.Create(10UL, 101UL), Tuple.Create(11UL, 0UL), Tuple.Create(12UL, 103UL) }, written);
        }
    }
}
