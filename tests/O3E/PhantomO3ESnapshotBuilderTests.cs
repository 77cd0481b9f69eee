/*
 * Exercises the O3E snapshot builders against in-memory fakes. FakeRegistry, FakeDevice and
 * FakeAgentClient are RealProxy transparent proxies that answer interface calls by method name.
 * FakeDirectory and FakeFile track which files exist as a set of names. Each test builds a
 * snapshot through a builder or the factory. It then checks what the registry recorded, namely the
 * added snapshots and the order of creation-state changes, and which names the directory still
 * holds. xUnit creates a new class instance per test, so every test starts with an empty registry
 * and its own directory path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Snapshot write on a (Phantom) O3E repository: the builder writes the blocks into the snapshot's data file on the
    /// storage server (the client library stand-in keeps it in memory), and its commit registers the snapshot and
    /// replaces the in-progress marker by the completion marker; a builder that is never committed leaves no files.
    /// </summary>
    public class PhantomO3ESnapshotBuilderTests
    {
        /// <summary>
        /// The directory path ends in a dashless GUID, so it differs in every test. Relations gives
        /// this directory to base snapshots and derives "-N" sibling paths from it for incremental
        /// ones.
        /// </summary>
        private readonly FakeDirectory _directory = new FakeDirectory("/Replay/Data/cores/" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One registry is shared by every builder in a test. Its Added and States lists are what
        /// most assertions read.
        /// </summary>
        private readonly FakeRegistry _registry = new FakeRegistry();

        [Fact]
        public void ACommittedSnapshotHoldsTheWrittenBlocksAndIsRegistered()
        {
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 1);
            // This gives 8192 bytes cycling through 0..250 (byte 251 is 0 again, byte 252 is 1).
            // The content therefore does not repeat on a power-of-two boundary, and a block read
            // back from the wrong place would not compare equal.
            var data = Enumerable.Range(0, 8192).Select(i => (byte)(i % 251)).ToArray();
            IO3EVolumeSnapshot snapshot;
            using (var builder = CreateBuilder(identifier))
            {
                // The in-progress marker "fetus" already exists right after the builder is
                // constructed, before any write.
                Assert.True(_directory.ContainsFile("fetus"));
                // The same two numbers are passed to reader.Read below, so the bytes are read back
                // from where they were written.
                builder.Write(new AdHocBuffer<byte>(data), 8192, 8192);
                snapshot = builder.Commit(CancellationToken.None);
            }

            // Assert.Single also proves that AddSnapshot was called exactly once. Assert.Same
            // proves the registered object is the one Commit returned.
            Assert.Same(snapshot, Assert.Single(_registry.Added));
            // The snapshot is named by the identifier's string form.
            // FakeRegistry.FindSnapshotByIdentifier matches on this same form.
            Assert.Equal(identifier.ToString(), snapshot.Specification.Name);
            Assert.Equal(8192UL, snapshot.Specification.Size);
            // Commit has removed the in-progress marker and created "fine-and-shiny" in its place.
            Assert.False(_directory.ContainsFile("fetus"));
            Assert.True(_directory.ContainsFile("fine-and-shiny"));
            // Exactly two state changes are reported, in this order. No Failure is sent, because
            // Dispose runs after a successful Commit.
            Assert.Equal(new[] { O3EVolumeSnapshotCreationState.Individual, O3EVolumeSnapshotCreationState.Finished }, _registry.States.ToArray());

            var content = new byte[8192];
            // The cast to the internal interface exposes the data file the builder wrote. The
            // reader is disposed before the comparison.
            using (var reader = ((IO3EVolumeSnapshotInternal)snapshot).SnapshotDataFile.StartReading())
            {
                // Read reports the number of bytes read as a ulong, and the full 8192 are
                // expected.
                Assert.Equal(8192UL, reader.Read(content, 8192, 8192));
            }
            Assert.Equal(data, content);
        }

        [Fact]
        public void ABuilderDisposedWithoutCommitLeavesNoFilesAndReportsTheFailure()
        {
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 2);
            using (var builder = CreateBuilder(identifier))
            {
                // The using block ends without Commit, so Dispose has to undo everything the
                // constructor and Write created.
                builder.Write(new AdHocBuffer<byte>(new byte[8192]), 0, 8192);
            }

            Assert.Empty(_registry.Added);
            // An empty name set means both the in-progress marker and the data file were deleted.
            Assert.Empty(_directory.Names);
            // Only the last reported state is checked, because earlier states may have been
            // reported before the failure.
            Assert.Equal(O3EVolumeSnapshotCreationState.Failure, _registry.States.Last());
        }

        [Fact]
        public void AnIncrementalSnapshotIsLinkedToItsPreviousSnapshot()
        {
            var agentId = Guid.NewGuid();
            var volumeId = Guid.NewGuid();
            var first = new SnapshotIdentifier(agentId, volumeId, 1);
            // Both identifiers share the agent and volume GUIDs and differ only in the third
            // constructor argument.
            var second = new SnapshotIdentifier(agentId, volumeId, 2);
            IO3EVolumeSnapshot previous;
            using (var builder = CreateBuilder(first))
            {
                // The first snapshot is committed with no writes. Its previous is null, so it uses
                // _directory and is not incremental.
                previous = builder.Commit(CancellationToken.None);
            }

            IO3EVolumeSnapshot next;
            // Passing first as previous makes Relations mark the snapshot incremental. It also
            // gives it the directory _directory.FullPath + "-2".
            using (var builder = CreateBuilder(second, first))
            {
                builder.Write(new AdHocBuffer<byte>(new byte[8192]), 0, 8192);
                // FakeRegistry answers FindSnapshotByIdentifier from Added. A lookup by the name
                // of first therefore finds the snapshot committed above.
                next = builder.Commit(CancellationToken.None);
            }

            Assert.True(next.Specification.Incremental);
            // The Replay and O3E linkages are checked separately. Here both must point back to
            // first.
            Assert.Equal(first.ToString(), next.Specification.ReplayLinkage.PreviousSnapshotName);
            Assert.Equal(first.ToString(), next.Specification.O3ELinkage.PreviousSnapshotName);
            // On the previous snapshot, the Replay linkage holds a collection of next names, while
            // the O3E linkage holds a single next name.
            Assert.Contains(second.ToString(), previous.Specification.ReplayLinkage.NextSnapshotNames);
            Assert.Equal(second.ToString(), previous.Specification.O3ELinkage.NextSnapshotName);
        }

        [Fact]
        public void AMigratedSnapshotKeepsItsOwnCreationTimeAndDropsItsBitmapCache()
        {
            // A unique path under the temp folder for the migration bitmap cache. It reaches the
            // builder through the configuration that FakeRegistry returns for
            // get_LowLevelConfiguration.
            var cache = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "p4-migration-bitmaps-" + Guid.NewGuid().ToString("N"));
            _registry.Configuration.MigrationIndividualBitmapCachePath = cache;
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 6);
            var created = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
            IO3EVolumeSnapshot snapshot;
            try
            {
                var pipeline = new O3ERecordProcessingPipelineParameters { Device = _registry.Device };
                using (var builder = new Replay.Core.Implementation.O3E.Phantom.Migration.O3EVolumeSnapshotRawBuilderMigration(_registry.Proxy, Relations(identifier, null), _registry.Device, 0, 64 * 1024, pipeline, new O3EVersionInfo()))
                {
                    // The creation time is set before Commit, and the assertion below expects
                    // Specification.Created to equal its UTC value.
                    builder.ExplicitlySetCreationTime(created);
                    snapshot = builder.Commit(CancellationToken.None);
                }

                Assert.Equal(created.UtcDateTime, snapshot.Specification.Created);
                Assert.Equal(O3EVolumeSnapshotOrigin.Imported, snapshot.Specification.Origin);
                // Directory.GetFiles throws DirectoryNotFoundException when the path is missing.
                // This assertion therefore requires the cache directory to exist after Commit, but
                // with no files left in it.
                Assert.Empty(System.IO.Directory.GetFiles(cache));
            }
            finally
            {
                // The cleanup runs even when an assertion fails. It deletes the cache directory
                // recursively, and only if it was created.
                if (System.IO.Directory.Exists(cache))
                    System.IO.Directory.Delete(cache, true);
            }
        }

        [Fact]
        public void ASnapshotAfterARollbackOntoAnAbsentSnapshotIsCommittedAsRolledBackAndIncomplete()
        {
            var factory = new Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot.O3EVolumeSnapshotBuilderFactory(null, null);
            // Added is still empty here, so FakeRegistry.FindSnapshotByIdentifier returns null for
            // every name, including those of images 5 and 3.
            var parameters = new VolumeSnapshotBuilderParameters
            {
                AgentId = Guid.NewGuid(),
                TotalCapacity = 64 * 1024,
                Header = new VolumeImageHeader { ReplayInfo = new ReplayInfo { Id = Guid.NewGuid(), Number = 9, PreviousImageNumber = 5, RestoredImageNumber = 3 } }
            };

            IO3EVolumeSnapshot snapshot;
            using (var builder = factory.CreateBaseSnapshot(_registry.Proxy, parameters))
            {
                // CreateBaseSnapshot is reached through the factory, which is built with two null
                // arguments. The header's ReplayInfo is the only source of rollback information.
                snapshot = builder.Commit(CancellationToken.None);
            }

            // The result is a base snapshot, not an incremental one. It is flagged incomplete
            // because it was created after a rollback.
            Assert.False(snapshot.Specification.Incremental);
            Assert.True(snapshot.Specification.IncompleteInfo.Incomplete);
            Assert.True(snapshot.Specification.IncompleteInfo.IncompleteCreatedAfterRollback);
            // The last reported state is the rolled-back in-progress state, not Finished.
            Assert.Equal(O3EVolumeSnapshotCreationState.InProgressRolledBack, _registry.States.Last());
        }

        [Fact]
        public void ARepairAfterARollbackWhoseMarkerIsGoneStillMarksTheSnapshotHolistic()
        {
            IO3EVolumeSnapshot rolledBack;
            // A base snapshot committed in _directory serves as the rolled-back snapshot handed to
            // the repair below.
            using (var builder = CreateBuilder(new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 1)))
            {
                rolledBack = builder.Commit(CancellationToken.None);
            }
            var relations = Relations(new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 2), null);
            // The second snapshot gets its own directory, so its markers do not mix with those of
            // the rolled-back snapshot.
            var directory = new FakeDirectory(_directory.FullPath + "-2");
            relations.SnapshotDirectory = directory;
            // This flag records that the rolled-back snapshot is absent on the O3E side.
            relations.IncompleteInfo = new O3EVolumeSnapshotIncompleteInfo { AbsentRolledBackSnapshotO3E = true };
            IO3EVolumeSnapshot snapshot;
            // The constructor is called directly because relations had to be changed after
            // Relations built it.
            using (var builder = new O3EVolumeSnapshotBuilder(_registry.Proxy, relations, _registry.Device, 64 * 1024, new O3ERecordProcessingPipelineParameters { Device = _registry.Device }, new O3EVersionInfo()))
            {
                snapshot = builder.Commit(CancellationToken.None);
            }
            ((IO3EVolumeSnapshotInternal)snapshot).WriteVolumeImageHeaderLight(new VolumeImageHeaderLight { ReplayInfo = new ReplayInfo { Number = 2 } });
            // Removing "handicapped" from the name set makes that marker absent. FakeFile.Exists
            // and FakeDirectory.FindFile both read Names, so the repair sees the marker as gone.
            directory.Names.Remove("handicapped");

            ((IO3EVolumeSnapshotInternal)snapshot).FixIncompleteAfterRollback((IO3EVolumeSnapshotInternal)rolledBack);

            // Even without the marker, the repair creates the completion marker and reports the
            // Holistic state last.
            Assert.True(directory.ContainsFile("fine-and-shiny"));
            Assert.Equal(O3EVolumeSnapshotCreationState.Holistic, _registry.States.Last());
        }

        [Fact]
        public void ADisposedRegistryBuildsNoSnapshot()
        {
            var factory = new Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot.O3EVolumeSnapshotBuilderFactory(null, null);
            // FakeRegistry returns this flag for get_IsDisposed.
            _registry.Disposed = true;
            var parameters = new VolumeSnapshotBuilderParameters { AgentId = Guid.NewGuid(), Header = new VolumeImageHeader { ReplayInfo = new ReplayInfo { Id = Guid.NewGuid(), Number = 1 } } };

            // The factory throws instead of returning a builder, so no builder needs disposing
            // here.
            Assert.Throws<ObjectDisposedException>(() => factory.CreateBaseSnapshot(_registry.Proxy, parameters));
        }

        [Fact]
        public void ADirectlyReplicatedSnapshotTakesTheScidAndBitmapTheSourceReports()
        {
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 3);
            // An 8-bit sparse bitmap with only bit 2 set.
            var bitmap = new SparseBitmap(8);
            bitmap.SetAt(2, true);
            var bitmapStream = new System.IO.MemoryStream();
            bitmap.Save(bitmapStream);
            // The stream is rewound after Save so the builder reads the bitmap from its start.
            bitmapStream.Position = 0;

            IO3EVolumeSnapshot snapshot;
            using (var builder = new O3EDirectVolumeSnapshotBuilder(_registry.Proxy, Relations(identifier, null), _registry.Device, 64 * 1024, null, new O3EVersionInfo()))
            {
                var remoteFile = builder.GetRemoteSnapshotFileInfo();
                // The remote data file's path ends in the identifier's string form followed by
                // "-snapshot".
                Assert.EndsWith(identifier + "-snapshot", remoteFile.FullPath);
                // The scid value 77 passed here is the one the specification must carry after
                // Commit.
                builder.SetSnapshotFileScid(77);
                builder.SetSnapshotIndividualBitmap(bitmapStream);
                snapshot = builder.Commit(CancellationToken.None);
            }

            Assert.Equal(77UL, snapshot.Specification.Scid);
            Assert.Equal(8192UL, snapshot.Specification.Size);
            // A directly replicated snapshot is recorded with the SeedVolume origin.
            Assert.Equal(O3EVolumeSnapshotOrigin.SeedVolume, snapshot.Specification.Origin);
        }

        [Fact]
        public void ADirectToTargetTransferIsFollowedUntilTheAgentReportsItComplete()
        {
            // The agent first reports 100 of 200 bytes, then 200 of 200 with IsCompleted set. Any
            // later call repeats the completed answer.
            var agent = new FakeAgentClient(new TransferProgressInfo { TransferredBytes = 100, TotalBytes = 200 }, new TransferProgressInfo { TransferredBytes = 200, TotalBytes = 200, IsCompleted = true });
            // One entry is recorded per progress callback: the current value and the stage.
            var stages = new List<Tuple<ulong, O3EDirectToTargetTransferStage>>();
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 4);
            var parameters = new VolumeImageBuilderParametersDirectToTarget { TransferAgentClient = agent.Proxy, TransferSessionId = Guid.NewGuid() };
            using (var builder = new O3EVolumeSnapshotBuilderDirectToTarget(_registry.Proxy, Relations(identifier, null), _registry.Device, 64 * 1024, parameters, new O3ERecordProcessingPipelineParameters(), new O3EVersionInfo()))
            {
                builder.PerformDirectToTargetTransfer((current, total, stage) => stages.Add(Tuple.Create(current, (O3EDirectToTargetTransferStage)stage)));
            }

            // The stages must arrive in this order: preparing once, transferring twice, then
            // completed.
            Assert.Equal(new[] { O3EDirectToTargetTransferStage.PreparingAgentData, O3EDirectToTargetTransferStage.TransferringData, O3EDirectToTargetTransferStage.TransferringData, O3EDirectToTargetTransferStage.Completed }, stages.Select(x => x.Item2).ToArray());
            // The current values of the two TransferringData callbacks must add up to 200. With
            // the answers 100 and 200, this holds if each callback reports the bytes added since
            // the previous one (100 + 100). It would not hold for running totals, which give 100 +
            // 200 = 300.
            Assert.Equal(200UL, stages.Where(x => x.Item2 == O3EDirectToTargetTransferStage.TransferringData).Aggregate(0UL, (sum, x) => sum + x.Item1));
        }

        [Fact]
        public void ACancelledDirectToTargetTransferStops()
        {
            // The single answer never completes, and Peek keeps returning it. Only cancellation
            // can end the transfer.
            var agent = new FakeAgentClient(new TransferProgressInfo { TransferredBytes = 100, TotalBytes = 200 });
            var stages = new List<O3EDirectToTargetTransferStage>();
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 5);
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the builder exists, so the first cancellation
                // check already fails.
                cancellation.Cancel();
                var parameters = new VolumeImageBuilderParametersDirectToTarget { TransferAgentClient = agent.Proxy, CancellationToken = cancellation.Token };
                using (var builder = new O3EVolumeSnapshotBuilderDirectToTarget(_registry.Proxy, Relations(identifier, null), _registry.Device, 64 * 1024, parameters, new O3ERecordProcessingPipelineParameters(), new O3EVersionInfo()))
                {
                    // ThrowsAny also accepts types derived from OperationCanceledException.
                    Assert.ThrowsAny<OperationCanceledException>(() => builder.PerformDirectToTargetTransfer((current, total, stage) => stages.Add((O3EDirectToTargetTransferStage)stage)));
                }
            }

            // Before the exception propagates, the builder reports Cancelling as its last stage.
            Assert.Equal(O3EDirectToTargetTransferStage.Cancelling, stages.Last());
        }

        /// <summary>
        /// With no previous, the snapshot uses the shared _directory and is not incremental. With a
        /// previous, it uses a sibling directory named by the epoch number (epoch 2 gives FullPath
        /// + "-2"), and both previous-name fields get the same identifier.
        /// </summary>
        private O3EVolumeSnapshotRelationsInfo Relations(SnapshotIdentifier identifier, SnapshotIdentifier previous)
        {
            return new O3EVolumeSnapshotRelationsInfo
            {
                SnapshotIdentifier = identifier,
                SnapshotDirectory = previous == null ? _directory : new FakeDirectory(_directory.FullPath + "-" + identifier.EpochNumber),
                Incremental = previous != null,
                PreviousSnapshotNameAccordingToReplay = previous,
                PreviousSnapshotNameAccordingToO3E = previous,
                IncompleteInfo = new O3EVolumeSnapshotIncompleteInfo()
            };
        }

        /// <summary>An agent whose transfer reports the progress given, one answer a call (the last one repeats).</summary>
        private sealed class FakeAgentClient : RealProxy
        {
            /// <summary>
            /// Progress answers in call order. They are consumed by Invoke.
            /// </summary>
            private readonly Queue<TransferProgressInfo> _answers;

            /// <summary>
            /// Passing the interface type to RealProxy makes the transparent proxy implement that
            /// interface, so every call on Proxy lands in Invoke.
            /// </summary>
            public FakeAgentClient(params TransferProgressInfo[] answers) : base(typeof(Replay.Core.Contracts.Agents.IDirectToTargetTransferAgentClient))
            {
                _answers = new Queue<TransferProgressInfo>(answers);
                Proxy = (Replay.Core.Contracts.Agents.IDirectToTargetTransferAgentClient)GetTransparentProxy();
            }

            public Replay.Core.Contracts.Agents.IDirectToTargetTransferAgentClient Proxy { get; private set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = null;
                // Only GetDataTransferProgress gets an answer. Every other method returns null.
                if (call.MethodName == "GetDataTransferProgress")
                {
                    // The queue is dequeued while more than one answer remains, then peeked. With
                    // answers A and B, calls return A, B, B, B. A queue built with no answers
                    // makes the first call throw.
                    result = _answers.Count > 1 ? _answers.Dequeue() : _answers.Peek();
                }
                // The return message carries no out arguments and keeps the caller's call context.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Every builder made here shares _registry and its Device. Relations decides the directory
        /// and whether the snapshot is incremental.
        /// </summary>
        private IO3EVolumeSnapshotBuilder CreateBuilder(SnapshotIdentifier identifier, SnapshotIdentifier previous = null)
        {
            var pipeline = new O3ERecordProcessingPipelineParameters { Device = _registry.Device };
            return new O3EVolumeSnapshotBuilder(_registry.Proxy, Relations(identifier, previous), _registry.Device, 64 * 1024, pipeline, new O3EVersionInfo());
        }

        private sealed class FakeFile : IO3EFileDescription
        {
            private readonly FakeDirectory _directory;

            /// <summary>
            /// FakeFile keeps no state of its own. Existence is read from the directory's name set,
            /// so a deletion through either object is seen by both.
            /// </summary>
            public FakeFile(FakeDirectory directory, string name)
            {
                _directory = directory;
                Name = name;
                FullPath = directory.FullPath + "/" + name;
            }

            public string Name { get; private set; }
            public string FullPath { get; private set; }
            public bool Exists { get { return _directory.Names.Contains(Name); } }
            public void Delete() { _directory.Names.Remove(Name); }
        }

        private sealed class FakeDirectory : IO3EDirectory
        {
            /// <summary>
            /// The name set is the directory's whole state. File contents are not kept here.
            /// </summary>
            public readonly HashSet<string> Names = new HashSet<string>();

            public FakeDirectory(string fullPath)
            {
                FullPath = fullPath;
            }

            /// <summary>
            /// The name is the last segment of the path after the final '/'.
            /// </summary>
            public string Name { get { return FullPath.Split('/').Last(); } }
            public string FullPath { get; private set; }
            public IEnumerable<IO3EDirectory> Subdirectories { get { return Enumerable.Empty<IO3EDirectory>(); } }
            /// <summary>
            /// ToList copies the names, so deleting files while enumerating Files does not change
            /// the set under the enumerator.
            /// </summary>
            public IEnumerable<IO3EFileDescription> Files { get { return Names.Select(n => new FakeFile(this, n)).ToList(); } }
            public bool ContainsFile(string name) { return Names.Contains(name); }
            public bool IsEmpty() { return Names.Count == 0; }
            public void Delete() { Names.Clear(); }

            /// <summary>
            /// Only the name is recorded. The returned MemoryStream is not retained, so bytes
            /// written to it are lost.
            /// </summary>
            public IDisposable CreateFile(string name)
            {
                Names.Add(name);
                return new System.IO.MemoryStream();
            }

            /// <summary>
            /// A found name yields a new FakeFile. A missing name throws only when both flags are
            /// true.
            /// </summary>
            public IO3EFileDescription FindFile(string name, bool isSpecialFile, bool failIfNotFound)
            {
                if (Names.Contains(name))
                    return new FakeFile(this, name);
                // A missing plain file (a marker) gives null, as the callers that test for null expect.
                if (failIfNotFound && isSpecialFile)
                    throw new InvalidOperationException("No file " + name);
                return null;
            }

            /// <summary>
            /// The name is registered, and a real O3ESnapshotDataFile is wrapped around a FakeFile.
            /// That file's parent directory answers get_ParentDirectory with this directory.
            /// </summary>
            public IO3ESnapshotDataFile CreateSnapshotFile(string name, O3ESnapshotFileOpenInfo openInfo)
            {
                Names.Add(name);
                var parentDirectory = new Fake<IO3ESnapshotDataFileInternal>().Returns("get_ParentDirectory", this).Object;
                return new O3ESnapshotDataFile(new FakeFile(this, name), parentDirectory, openInfo, new O3ELowLevelConfiguration());
            }
        }

        /// <summary>A storage server device that accepts everything.</summary>
        private sealed class FakeDevice : RealProxy
        {
            /// <summary>
            /// Directories are cached by path, so opening the same path twice returns the same
            /// FakeDirectory and the same name set.
            /// </summary>
            private readonly Dictionary<string, FakeDirectory> _directories = new Dictionary<string, FakeDirectory>();

            /// <summary>
            /// The constructor is private, so callers only ever get the transparent proxy from
            /// Create.
            /// </summary>
            private FakeDevice() : base(typeof(IO3EDeviceInternal)) { }

            public static IO3EDeviceInternal Create()
            {
                return (IO3EDeviceInternal)new FakeDevice().GetTransparentProxy();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (System.Reflection.MethodInfo)call.MethodBase;
                object result;
                // OpenDirectory creates a FakeDirectory on the first request for a path and reuses
                // it afterwards.
                if (method.Name == "OpenDirectory")
                {
                    var path = (string)call.Args[0];
                    FakeDirectory directory;
                    if (!_directories.TryGetValue(path, out directory))
                    {
                        directory = _directories[path] = new FakeDirectory(path);
                    }
                    result = directory;
                }
                else
                {
                    // get_Name returns "Data". Other methods returning a value type get that
                    // type's default value. Void methods and reference-type results get null.
                    result = method.Name == "get_Name" ? "Data" : (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>A registry that holds no earlier snapshot and records what it is told.</summary>
        private sealed class FakeRegistry : RealProxy
        {
            /// <summary>
            /// Every snapshot passed to AddSnapshot is kept in call order.
            /// </summary>
            public readonly List<IO3EVolumeSnapshot> Added = new List<IO3EVolumeSnapshot>();
            /// <summary>
            /// Every creation state reported through OnVolumeSnapshotCreationStateChanged is kept
            /// in order.
            /// </summary>
            public readonly List<O3EVolumeSnapshotCreationState> States = new List<O3EVolumeSnapshotCreationState>();
            /// <summary>
            /// Metadata caching is turned off. Tests may also set other properties before building.
            /// </summary>
            public readonly O3ELowLevelConfiguration Configuration = new O3ELowLevelConfiguration { EnableMetadataCaching = false };

            public FakeRegistry() : base(typeof(IO3EVolumeSnapshotRegistryInternal))
            {
                Proxy = (IO3EVolumeSnapshotRegistryInternal)GetTransparentProxy();
            }

            public IO3EVolumeSnapshotRegistryInternal Proxy { get; private set; }

            /// <summary>
            /// One device per registry. It is returned by GetAgentRelatedDevice and is also passed
            /// to the builders directly.
            /// </summary>
            public IO3EDeviceInternal Device { get; } = FakeDevice.Create();

            public bool Disposed { get; set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (System.Reflection.MethodInfo)call.MethodBase;
                object result = null;
                switch (method.Name)
                {
                    // The repository id is built from two empty GUIDs.
                    case "get_RepositoryId":
                        result = new O3ERepositoryId(Guid.Empty, Guid.Empty);
                        break;
                    case "get_IsDisposed":
                        result = Disposed;
                        break;
                    case "get_LowLevelConfiguration":
                        result = Configuration;
                        break;
                    case "get_PluginVersionInfo":
                        result = new Lazy<O3EPluginVersionInfo>(() => new O3EPluginVersionInfo());
                        break;
                    case "get_ServerVersionInfo":
                        result = new Lazy<O3EServerVersionInfo>(() => new O3EServerVersionInfo());
                        break;
                    case "GetAgentRelatedDevice":
                        result = Device;
                        break;
                    case "FindSnapshotByIdentifier":
                        // The argument's ToString is compared with each added snapshot's
                        // Specification.Name. The first match is returned, or null when none
                        // matches.
                        result = Added.FirstOrDefault(x => x.Specification.Name == call.Args[0].ToString());
                        break;
                    case "AddSnapshot":
                        Added.Add((IO3EVolumeSnapshot)call.Args[0]);
                        break;
                    case "OnVolumeSnapshotCreationStateChanged":
                        States.Add(((O3EVolumeSnapshotCreationStateChangedEventArgs)call.Args[0]).State);
                        break;
                    default:
                        // Unlisted methods get default values for value types and null otherwise,
                        // as in FakeDevice.
                        if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                            result = Activator.CreateInstance(method.ReturnType);
                        break;
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
