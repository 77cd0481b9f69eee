/*
 * Merges a chain of an incremental version (2) over its base (1), using real index files in a
 * mounted volume's recovery point file system. The volume, repository, file, version builder and
 * both versions are fakes that log what the merger does. Reference increments and record deletes
 * go to lists, each write into the new version is logged as "offset:ids", and the index id given
 * to CreateVersionForRollup is kept. The merge must reference every record of the chain and
 * release only the base records written over. It must also write only the newer records into the
 * new version and hand it an index holding the base's entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Xunit;
using DedupeVolumeManager = Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// (Pending: compiles once FileVersionIndexManager/BaseFileVersionMerger are in the build; rename to .cs then.)
    /// A chain of DVM file versions merged into one: the base index cloned, its records referenced, newer records
    /// written over it and the ones they override released.
    /// </summary>
    public class FileVersionMergerTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p3-merge-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (System.IO.Directory.Exists(_root)) System.IO.Directory.Delete(_root, true);
        }

        [Fact]
        public void AChainMergedWithItsBaseClonesTheBaseIndexAndReleasesTheRecordsWrittenOver()
        {
            using (var manager = new DedupeVolumeManager())
            {
                var realVolume = CreateAndMount(manager);
                var files = realVolume.RecoveryPointFileSystem;
                // Ten entries, matching the ten blocks GetMaxTotalCapacity reports for each
                // version.
                var capacity = 10UL;
                var baseId = FileVersionIndexReaderWriter.Create(files, capacity, false);
                var incrId = FileVersionIndexReaderWriter.Create(files, capacity, true);
                using (var w = FileVersionIndexReaderWriter.Open(files.Open(baseId)))
                    w.StartWriteIndexEntries(0, 3, new AdHocBuffer<ulong>(new ulong[] { 11, 12, 13 }));
                using (var w = FileVersionIndexReaderWriter.Open(files.Open(incrId)))
                    w.WriteIndexBlock(new AdHocBuffer<ulong>(new ulong[] { 22, 24 }), new AdHocBuffer<ulong>(new ulong[] { 1, 3 }), 2);

                var incremented = new List<ulong>();
                var decremented = new List<ulong>();
                var written = new List<string>();
                // Both record calls log the ulong[] ids in their first argument and complete at
                // once.
                var volume = new Fake<IDedupeVolume>()
                    .Returns("get_RecoveryPointFileSystem", files)
                    .On("StartIncrementRefs", a => { incremented.AddRange((ulong[])a[0]); return Task.FromResult(new Fake<IIncrementRefsResult>().Object); })
                    .On("StartDeleteRecords", a => { decremented.AddRange((ulong[])a[0]); return Task.FromResult(new Fake<IDeleteRecordsResult>().Object); }).Object;
                // The repository object exists before its members are set, because the index
                // manager is built over it and then returned from it.
                var repoFake = new Fake<IDvmRepositoryInternal>();
                var repo = repoFake.Object;
                var indexManager = new FileVersionIndexManager(repo, null, null);
                repoFake.Returns("get_Volume", volume).Returns("get_FileVersionIndexManager", indexManager);

                var mergedFake = new Fake<IFileVersionInternal>();
                var builder = new Fake<IFileVersionBuilder>()
                    .On("StartWriteRecordIds", a =>
                    {
                        var b = (IBuffer<ulong>)a[0];
                        var n = (ulong)a[2];
                        // a[1] is the starting entry and a[2] the count; the ids are read from the
                        // buffer's Block at its StartingOffset, so "1:22" means record 22 written
                        // at entry 1.
                        written.Add(a[1] + ":" + string.Join(",", Enumerable.Range(0, (int)n).Select(i => b.Block[b.StartingOffset + i])));
                        return Task.FromResult(0);
                    })
                    .Returns("Commit", mergedFake.Object).Object;
                ulong clonedUsed = 0;
                // Only a call with three arguments sets clonedUsed, to the index id passed third.
                var file = new Fake<IFileInternal>().On("CreateVersionForRollup", a => { if (a.Length == 3) clonedUsed = (ulong)a[2]; return builder; }).Object;

                var header = new VolumeImageHeader { ReplayInfo = new ReplayInfo { Number = 1 } };
                var baseFake = new Fake<IFileVersionInternal>();
                var incrFake = new Fake<IFileVersionInternal>();
                var baseObj = baseFake.Object;
                var incrObj = incrFake.Object;
                // Equals by reference and distinct hash codes let the two versions tell each other
                // apart wherever they are compared or hashed.
                baseFake.On("Equals", a => ReferenceEquals(a[0], baseObj)).On("GetHashCode", _ => 1);
                incrFake.On("Equals", a => ReferenceEquals(a[0], incrObj)).On("GetHashCode", _ => 2);
                // The base has no parent, owns index baseId, has the incremental as its only child
                // and is three blocks long.
                baseFake.Returns("get_Number", 1UL).Returns("get_Specification", new FileVersionSpecification { ParentNumber = 0, IndexRpfsFileId = baseId })
                    .Returns("get_ChildVersions", new IFileVersion[] { incrObj }).Returns("ReadCustomMetadata", header).Returns("get_VersionSize", 3 * 8192UL)
                    .Returns("GetMaxTotalCapacity", 10 * 8192UL).Returns("get_Repository", repo).Returns("get_File", file);
                // The incremental names version 1 as parent, owns index incrId, has no children or
                // custom metadata keys and is two blocks long.
                incrFake.Returns("get_Number", 2UL).Returns("get_ParentVersion", baseObj).Returns("get_Specification", new FileVersionSpecification { ParentNumber = 1, IndexRpfsFileId = incrId })
                    .Returns("get_ChildVersions", new IFileVersion[0]).Returns("ReadCustomMetadata", new VolumeImageHeader { ReplayInfo = new ReplayInfo { Number = 2 } }).Returns("get_VersionSize", 2 * 8192UL)
                    .Returns("GetMaxTotalCapacity", 10 * 8192UL).Returns("get_Repository", repo).Returns("get_File", file).Returns("GetCustomMetadataKeys", new string[0]);

                // Each request gets a new four-entry ids buffer, matching four records per buffer.
                var bufferService = new Fake<IBufferService>().On("GetRecordIdsBuffer", _ => new AdHocBuffer<ulong>(new ulong[4])).Returns("get_RecordsPerBuffer", 4U).Object;
                // Versions go in newest first.
                var merger = new FileVersionMergerFactory(bufferService).Create(new[] { incrObj, baseObj });
                merger.StartMerge(CancellationToken.None).Wait();

                // The merge did pass an index id to CreateVersionForRollup.
                Assert.NotEqual(0UL, clonedUsed);
                // The base's three records are referenced first, then the incremental's two.
                Assert.Equal(new ulong[] { 11, 12, 13, 22, 24 }, incremented);
                // Only 12 is released: 22 replaced it at entry 1, while 24 at entry 3 replaced
                // nothing.
                Assert.Equal(new ulong[] { 12 }, decremented);
                // Only the incremental's records are written into the new version, each at its own
                // entry.
                Assert.Equal(new[] { "1:22", "3:24" }, written);
                // The index handed to the new version holds the base's three entries unchanged; 22
                // and 24 reached the version through the writes instead.
                using (var r = indexManager.OpenIndexForRead(clonedUsed))
                    Assert.Equal(new[] { Tuple.Create(0UL, 11UL), Tuple.Create(1UL, 12UL), Tuple.Create(2UL, 13UL) }, r.GetIndexEntries().ToArray());
            }
        }

        private IDedupeVolume CreateAndMount(DedupeVolumeManager manager)
        {
            var repositoryId = Guid.NewGuid();
            var fileSystem = new FileSystemDescriptor { FileSystemDeviceId = 1, DataPath = Path.Combine(_root, "data"), MetadataPath = Path.Combine(_root, "metadata"), RepositoryId = repositoryId };
            manager.CreateFileSystem(fileSystem, 8192, 512, 64UL << 20, 1, repositoryId, "test", false);
            var descriptor = new VolumeDescriptor { RepositoryId = repositoryId, VolumeId = 1, MaxConcurrentOperations = 4 };
            descriptor.FileSystems.Add(fileSystem);
            return manager.Mount(descriptor);
        }
    }
}
