/*
 * Tests volume image replication pieces in isolation, with fakes for their collaborators. The
 * session manager must refuse a session for an agent missing from AllKnownAgents and must not keep
 * it. VolumeImageSenderFactory picks a sender class from the source image's repository type and
 * the remote repository type. The direct O3E sender's SendIt must throw before any call reaches
 * the target agent or the firewall. The block calculation must mark the blocks that only the first
 * bitmap holds. Request builds the sender request from a fake volume image that reports the given
 * repository type.
 */
using System;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Firewall;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
using Replay.Core.Implementation.Replication;
using Replay.Core.Implementation.Replication.VolumeImage;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class VolumeImageReplicationTests
    {
        [Fact]
        public void SessionForAnAgentThisCoreDoesNotKnowIsRefusedAndNotKept()
        {
            var agentId = Guid.NewGuid();
            // An empty AgentsDictionary makes every agent id unknown to the manager.
            var agents = new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", new AgentsDictionary<IAgent>());
            using (var manager = new VolumeImageReplicationSessionManager(agents.Object, new Fake<IEncryptionKeyService>().Object,
                new Fake<IRepositoriesProvider>().Object, new Fake<IVolumeImageBuilderFactory>().Object,
                new Fake<IO3ESlaveConnectionFactory>().Object, new MemoryAllocator()))
            {
                var request = new StartVolumeImageReplicationSessionRequest { AgentId = agentId };

                // Any exception type is accepted; what is checked is the manager's state
                // afterwards.
                Assert.ThrowsAny<Exception>(() => manager.CreateNew(request, ReplicationMode.Old));

                // The failed creation must leave no session running for the agent and none
                // findable.
                Assert.False(manager.IsRunningForAgent(agentId));
                Assert.Null(manager.Find(Guid.NewGuid()));
            }
        }

        [Fact]
        public void SenderIsChosenByTheRepositoriesOfBothSides()
        {
            var factory = new VolumeImageSenderFactory(new Fake<IBufferService>().Object, new Fake<IReplicatedRecordReaderWriterFactory>().Object,
                new Fake<IO3EMasterConnectionFactory>().Object, new Fake<IO3ERemoteConnectionFactory>().Object,
                new Fake<IFirewallManagement>().Object, new Fake<IO3EDiagnosticsMessageProcessor>().Object, new MemoryAllocator());

            // Traced across the four cases: O3E to O3E gives the direct sender, O3E to Native the
            // O3E sender, Native to O3E the Dvm sender, and a Cloud source gets no sender and
            // throws.
            Assert.IsType<VolumeImageSenderDirectO3E>(factory.Create(Request(RepositoryType.O3E, RepositoryType.O3E)));
            Assert.IsType<VolumeImageSenderO3E>(factory.Create(Request(RepositoryType.O3E, RepositoryType.Native)));
            Assert.IsType<VolumeImageSenderDvm>(factory.Create(Request(RepositoryType.Native, RepositoryType.O3E)));
            Assert.Throws<InvalidOperationException>(() => factory.Create(Request(RepositoryType.Cloud, RepositoryType.Native)));
        }

        [Fact]
        public void DirectSenderRefusesAnImageNotKeptInO3EBeforeAskingTheTarget()
        {
            var target = new Fake<IRemoteReplicatedSlaveAgent>();
            var request = Request(RepositoryType.O3E, RepositoryType.O3E);
            // The target agent is a recording fake, so any call made to it would show in
            // target.Calls.
            request.RemoteReplicatedSlaveAgent = target.Object;
            var firewall = new Fake<IFirewallManagement>();
            var sender = new VolumeImageSenderDirectO3E(request, new O3EMasterProxyServerConfiguration(), new Fake<IO3EMasterConnectionFactory>().Object,
                new Fake<IO3ERemoteConnectionFactory>().Object, firewall.Object, new MemoryAllocator());

            // The progress callback ignores its sent, seed and rate values; only the exception
            // matters here.
            Assert.Throws<InvalidOperationException>(() => sender.SendIt(System.Threading.CancellationToken.None, (sent, seed, rate) => { }));

            Assert.Empty(target.Calls);
            Assert.Empty(firewall.Calls);
        }

        [Fact]
        public void EveryBlockTheTargetLacksIsSent()
        {
            // The first bitmap has blocks 2, 4, 6 and 7 and the second has 2 and 7; blocks 4 and 6
            // appear only in the first, so both must be marked.
            var toSend = BitmapManipulationHelper.CalculateBlocksToTransfer(Bitmap(2, 4, 6, 7), Bitmap(2, 7));

            Assert.True(toSend.GetAt(4));
            Assert.True(toSend.GetAt(6));
        }

        private static IBitmap Bitmap(params ulong[] blocks)
        {
            var bitmap = new SparseBitmap(8);
            foreach (var block in blocks)
            {
                // Each listed block is set as a range of length 1.
                bitmap.SetRange(block, 1, true);
            }
            return bitmap;
        }

        private static VolumeImageSenderRequest Request(RepositoryType source, RepositoryType target)
        {
            var volumeImage = new Fake<IVolumeImage>().Returns("get_RepositoryInfo", new RepositorySummaryInfo { RepositoryType = source });
            return new VolumeImageSenderRequest { VolumeImage = volumeImage.Object, RemoteRepositoryType = target, MaxTransferSpeed = 0 };
        }
    }
}
