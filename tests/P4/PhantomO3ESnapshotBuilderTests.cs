using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Implementation.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.P4
{
    /// <summary>
    /// Snapshot write on a (Phantom) O3E repository: the builder writes the blocks into the snapshot's data file on the
    /// storage server (the client library stand-in keeps it in memory), and its commit registers the snapshot and
    /// replaces the in-progress marker by the completion marker; a builder that is never committed leaves no files.
    /// </summary>
    public class PhantomO3ESnapshotBuilderTests
    {
        private readonly FakeDirectory _directory = new FakeDirectory("/Replay/Data/cores/" + Guid.NewGuid().ToString("N"));
        private readonly FakeRegistry _registry = new FakeRegistry();

        [Fact]
        public void ACommittedSnapshotHoldsTheWrittenBlocksAndIsRegistered()
        {
            var identifier = new SnapshotIdentifier(Guid.NewGuid(), Guid.NewGuid(), 1);
            var data = Enumerable.Range(0, 8192).Select(i => (byte)(i % 251)).ToArray();
            IO3EVolumeSnapshot snapshot;
            using (var builder = CreateBuilder(identifier))
            {
                Assert.True(_directory.ContainsFile("fetus"));
                builder.Write(new AdHocBuffer<byte>(data), 8192, 8192);
                snapshot = builder.Commit(CancellationToken.None);
            }

            Assert.Same(snapshot, Assert.Single(_registry.Added));
            Assert.Equal(identifier.ToString(), snapshot.Specification.Name);
            Assert.Equal(8192UL, snapshot.Specification.Size);
            Assert.False(_directory.ContainsFile("fetus"));
            Assert.True(_directory.ContainsFile("fine-and-shiny"));
            Assert.Equal(new[] { O3EVolumeSnapshotCreationState.Individual, O3EVolumeSnapshotCreationState.Completed }, _registry.States.ToArray());

            var content = new byte[8192];
            using (var reader = ((IO3EVolumeSnapshotInternal)snapshot).SnapshotDataFile.StartReading())
            {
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
                builder.Write(new AdHocBuffer<byte>(new byte[8192]), 0, 8192);
            }

            Assert.Empty(_registry.Added);
            Assert.Empty(_directory.Names);
            Assert.Equal(O3EVolumeSnapshotCreationState.Failure, _registry.States.Last());
        }

        private IO3EVolumeSnapshotBuilder CreateBuilder(SnapshotIdentifier identifier)
        {
            var device = FakeDevice.Create();
            var relations = new O3EVolumeSnapshotRelationsInfo
            {
                SnapshotIdentifier = identifier,
                SnapshotDirectory = _directory,
                IncompleteInfo = new O3EVolumeSnapshotIncompleteInfo()
            };
            var pipeline = new O3ERecordProcessingPipelineParameters { Device = device };
            return new O3EVolumeSnapshotBuilder(_registry.Proxy, relations, device, 64 * 1024, pipeline, new O3EVersionInfo());
        }

        private sealed class FakeFile : IO3EFileDescription
        {
            private readonly FakeDirectory _directory;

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
            public readonly HashSet<string> Names = new HashSet<string>();

            public FakeDirectory(string fullPath)
            {
                FullPath = fullPath;
            }

            public string Name { get { return FullPath.Split('/').Last(); } }
            public string FullPath { get; private set; }
            public IEnumerable<IO3EDirectory> Subdirectories { get { return Enumerable.Empty<IO3EDirectory>(); } }
            public IEnumerable<IO3EFileDescription> Files { get { return Names.Select(n => new FakeFile(this, n)).ToList(); } }
            public bool ContainsFile(string name) { return Names.Contains(name); }
            public bool IsEmpty() { return Names.Count == 0; }
            public void Delete() { Names.Clear(); }

            public IDisposable CreateFile(string name)
            {
                Names.Add(name);
                return new System.IO.MemoryStream();
            }

            public IO3EFileDescription FindFile(string name, bool isSpecialFile, bool failIfNotFound)
            {
                if (Names.Contains(name))
                    return new FakeFile(this, name);
                if (failIfNotFound)
                    throw new InvalidOperationException("No file " + name);
                return null;
            }

            public IO3ESnapshotDataFile CreateSnapshotFile(string name, O3ESnapshotFileOpenInfo openInfo)
            {
                Names.Add(name);
                return new O3ESnapshotDataFile(new FakeFile(this, name), openInfo, new O3ELowLevelConfiguration());
            }
        }

        /// <summary>A storage server device that accepts everything.</summary>
        private sealed class FakeDevice : RealProxy
        {
            private FakeDevice() : base(typeof(IO3EDeviceInternal)) { }

            public static IO3EDeviceInternal Create()
            {
                return (IO3EDeviceInternal)new FakeDevice().GetTransparentProxy();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (System.Reflection.MethodInfo)call.MethodBase;
                object result = method.Name == "get_Name" ? "Data" : (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>A registry that holds no earlier snapshot and records what it is told.</summary>
        private sealed class FakeRegistry : RealProxy
        {
            public readonly List<IO3EVolumeSnapshot> Added = new List<IO3EVolumeSnapshot>();
            public readonly List<O3EVolumeSnapshotCreationState> States = new List<O3EVolumeSnapshotCreationState>();
            private readonly O3ELowLevelConfiguration _configuration = new O3ELowLevelConfiguration();

            public FakeRegistry() : base(typeof(IO3EVolumeSnapshotRegistryInternal))
            {
                Proxy = (IO3EVolumeSnapshotRegistryInternal)GetTransparentProxy();
            }

            public IO3EVolumeSnapshotRegistryInternal Proxy { get; private set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (System.Reflection.MethodInfo)call.MethodBase;
                object result = null;
                switch (method.Name)
                {
                    case "get_LowLevelConfiguration":
                        result = _configuration;
                        break;
                    case "AddSnapshot":
                        Added.Add((IO3EVolumeSnapshot)call.Args[0]);
                        break;
                    case "OnVolumeSnapshotCreationStateChanged":
                        States.Add(((O3EVolumeSnapshotCreationStateChangedEventArgs)call.Args[0]).State);
                        break;
                    default:
                        if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                            result = Activator.CreateInstance(method.ReturnType);
                        break;
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
