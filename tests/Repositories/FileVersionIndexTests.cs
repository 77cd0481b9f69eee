/*
 * Works on index files in the recovery point file system of a real dedupe volume, created and
 * mounted under a temp root per test. FileVersionIndexReaderWriter.Create makes an index of a
 * given entry count, full or incremental, and returns its file id. Open reads the file back and
 * returns a reader whose type matches what the file holds. The tests cover a chain of an
 * incremental index over a base, writes past the end with erasing, and refusal of a file that
 * holds no index.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Xunit;
using DedupeVolumeManager = Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The index of a file version in its RPFS file, and a chain of indexes read as one (newest first, down to the base).
    /// </summary>
    public class FileVersionIndexTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root; Dispose
        /// deletes it after the manager has been disposed.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p3-index-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void AChainReadsEachBlockFromTheNewestIndexThatHoldsIt()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var files = CreateAndMount(manager).RecoveryPointFileSystem;
                // 10 * 8192 - 100 = 81820 bytes is nine full 8192-byte blocks plus part of a
                // tenth, which the chain below counts as 10 entries.
                var capacity = FileVersionIndexReaderWriter.EntriesFor(10 * 8192 - 100);
                var baseId = FileVersionIndexReaderWriter.Create(files, capacity, false);
                // The last argument true makes an incremental index, which opens as
                // IncrementalFileVersionIndexReader below.
                var incrementalId = FileVersionIndexReaderWriter.Create(files, capacity, true);

                using (var writer = FileVersionIndexReaderWriter.Open(files.Open(baseId)))
                {
                    // The base holds records 11, 12 and 13 at entries 0 to 2.
                    writer.StartWriteIndexEntries(0, 3, new AdHocBuffer<ulong>(new ulong[] { 11, 12, 13 }));
                    // WriteIndexBlock takes record ids, then entry numbers, then a count: here
                    // record 19 goes to entry 9.
                    writer.WriteIndexBlock(new AdHocBuffer<ulong>(new ulong[] { 19 }), new AdHocBuffer<ulong>(new ulong[] { 9 }), 1);
                }

                using (var writer = FileVersionIndexReaderWriter.Open(files.Open(incrementalId)))
                {
                    // The incremental index puts record 22 at entry 1 and record 25 at entry 4.
                    writer.WriteIndexBlock(new AdHocBuffer<ulong>(new ulong[] { 22, 25 }), new AdHocBuffer<ulong>(new ulong[] { 1, 4 }), 2);
                }

                using (var incremental = FileVersionIndexReaderWriter.Open(files.Open(incrementalId)))
                {
                    Assert.IsType<IncrementalFileVersionIndexReader>(incremental);
                }

                // Newest first: the incremental reader comes before the base.
                var readers = new IFileVersionIndexReader[] { FileVersionIndexReaderWriter.Open(files.Open(incrementalId)), FileVersionIndexReaderWriter.Open(files.Open(baseId)) };
                using (var chain = new FileVersionIndexChainReader(readers, capacity))
                {
                    Assert.Equal(10UL, chain.CountEntries());
                    // Entry 1 takes 22 from the incremental over 12 in the base. Entries 0, 2 and
                    // 9 come from the base and entry 4 from the incremental. Unwritten entries 3
                    // and 5 to 8 are left out.
                    Assert.Equal(
                        new[] { Tuple.Create(0UL, 11UL), Tuple.Create(1UL, 22UL), Tuple.Create(2UL, 13UL), Tuple.Create(4UL, 25UL), Tuple.Create(9UL, 19UL) },
                        chain.GetIndexEntries().ToArray());
                    // An entry that no index holds reads as 0.
                    Assert.Equal(0UL, chain.ReadIndexEntry(5));
                }
            }
        }

        [Fact]
        public void AnIndexRefusesEntriesPastItsEndAndErasedEntriesReadAsUnwritten()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var files = CreateAndMount(manager).RecoveryPointFileSystem;
                var id = FileVersionIndexReaderWriter.Create(files, 4, false);

                using (var index = FileVersionIndexReaderWriter.Open(files.Open(id)))
                {
                    index.StartWriteIndexEntries(0, 4, new AdHocBuffer<ulong>(new ulong[] { 1, 2, 3, 4 }));
                    // This asks for entries 3 and 4, and entry 4 is past the end of a four-entry
                    // index.
                    Assert.Throws<ArgumentOutOfRangeException>(() => index.StartWriteIndexEntries(3, 2, new AdHocBuffer<ulong>(new ulong[] { 5, 6 })));
                    index.EraseRecords(1, 2, null);

                    // Entries 1 and 2 are erased and read as 0, while entry 3 is still 4, so the
                    // refused write changed nothing.
                    Assert.Equal(new ulong[] { 1, 0, 0, 4 }, index.GetIndexRecordsWithZeroes(0).ToArray());
                }
            }
        }

        [Fact]
        public void AFileThatHoldsNoIndexIsRefused()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var files = CreateAndMount(manager).RecoveryPointFileSystem;
                ulong id;
                // A plain file created with size 64 and holding no index; only its id is kept.
                using (var file = files.Create(64))
                {
                    id = file.Id;
                }

                Assert.Throws<InvalidOperationException>(() => FileVersionIndexReaderWriter.Open(files.Open(id)));
            }
        }

        private IDedupeVolume CreateAndMount(DedupeVolumeManager manager)
        {
            var repositoryId = Guid.NewGuid();
            var fileSystem = new FileSystemDescriptor
            {
                FileSystemDeviceId = 1,
                DataPath = Path.Combine(_root, "data"),
                MetadataPath = Path.Combine(_root, "metadata"),
                RepositoryId = repositoryId
            };
            manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", false);
            var descriptor = new VolumeDescriptor { RepositoryId = repositoryId, VolumeId = 1, MaxConcurrentOperations = 4 };
            descriptor.FileSystems.Add(fileSystem);
            // The volume descriptor lists the single file system just created; Mount returns the
            // volume the test works on.
            return manager.Mount(descriptor);
        }
    }
}
