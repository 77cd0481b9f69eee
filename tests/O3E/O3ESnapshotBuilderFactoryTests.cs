/*
 * Checks that O3EVolumeSnapshotBuilderFactory refuses to build in three cases, using a registry
 * produced by a RealProxy instead of a hand-written class. The proxy answers IsDisposed from a
 * flag and IsSnapshotComplete with true. Other value-returning members get their default value,
 * and everything else gets null, so the registry acts as one holding no snapshots. Each test calls
 * one factory method and checks the exception type, and in the incremental case its message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.VolumeSnapshot;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Snapshot write: the builder factory of the O3E repositories refuses to build on a disposed registry, on a
    /// previous snapshot the repository doesn't hold, and for the direct builders it has none of.
    /// </summary>
    public class O3ESnapshotBuilderFactoryTests
    {
        /// <summary>
        /// Built with null for its single constructor argument; each refusal tested here is reached
        /// without it.
        /// </summary>
        private readonly O3EVolumeSnapshotBuilderFactory _factory = new O3EVolumeSnapshotBuilderFactory(null);

        [Fact]
        public void AnIncrementalSnapshotNeedsItsPreviousSnapshotInTheRepository()
        {
            var registry = FakeRegistry.Create(disposed: false);

            // Worked case: snapshot 7 names 6 as its previous image, the fake registry knows no
            // snapshot 6, so the factory throws with a message containing "was not found".
            var exception = Assert.Throws<InvalidOperationException>(() => _factory.CreateIncrementalSnapshot(registry, Parameters(7, 6)));
            Assert.Contains("was not found", exception.Message);
        }

        [Fact]
        public void ADisposedRegistryBuildsNothing()
        {
            var registry = FakeRegistry.Create(disposed: true);

            // Only the header of Parameters(1, 0) is reused, wrapped in the base-builder parameter
            // type with a new agent id.
            var parameters = new VolumeImageBuilderParameters { AgentId = Guid.NewGuid(), Header = Parameters(1, 0).Header };

            // IsDisposed answers true, so the base build throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => _factory.CreateBaseSnapshot(registry, parameters));
        }

        [Fact]
        public void DirectReplicationHasNoBuilderHere()
        {
            var registry = FakeRegistry.Create(disposed: false);
            var parameters = new VolumeImageBuilderParameters { AgentId = Guid.NewGuid(), Header = Parameters(1, 0).Header };

            // Even with a live registry, the direct-replication builder is refused with
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => _factory.CreateSnapshotDirectReplication(registry, parameters));
        }

        /// <summary>
        /// TotalCapacity is 1024 * 1024 = 1,048,576; AgentId and ReplayInfo.Id are new on each
        /// call.
        /// </summary>
        private static VolumeSnapshotBuilderParameters Parameters(uint number, uint previous)
        {
            return new VolumeSnapshotBuilderParameters
            {
                AgentId = Guid.NewGuid(),
                TotalCapacity = 1024 * 1024,
                Header = new VolumeImageHeader { ReplayInfo = new ReplayInfo { Id = Guid.NewGuid(), Number = number, PreviousImageNumber = previous } }
            };
        }

        /// <summary>A registry that holds no snapshot: every query answers the default value.</summary>
        private sealed class FakeRegistry : RealProxy
        {
            private readonly bool _disposed;

            private FakeRegistry(bool disposed) : base(typeof(IO3EVolumeSnapshotRegistryInternal))
            {
                _disposed = disposed;
            }

            public static IO3EVolumeSnapshotRegistryInternal Create(bool disposed)
            {
                // GetTransparentProxy returns an object implementing
                // IO3EVolumeSnapshotRegistryInternal, and every call on it is routed to Invoke
                // below.
                return (IO3EVolumeSnapshotRegistryInternal)new FakeRegistry(disposed).GetTransparentProxy();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (System.Reflection.MethodInfo)call.MethodBase;
                object result = null;
                // Matched by name: get_IsDisposed is the getter of the IsDisposed property.
                if (method.Name == "get_IsDisposed")
                {
                    result = _disposed;
                }
                else if (method.Name == "IsSnapshotComplete")
                {
                    result = true;
                }
                else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                {
                    result = Activator.CreateInstance(method.ReturnType);
                }
                // The ReturnMessage carries the result back with no out arguments and with the
                // call's logical context.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
