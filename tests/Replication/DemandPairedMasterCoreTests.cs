/*
 * Tests that drive the started Core's replication service with a pairing demand and then read the
 * resulting source Core back out of RemoteCoresStorage by its id. The demand carries a fresh
 * source id and this Core's own serialized client certificate. ReceiveDemand is the shared setup:
 * it sends a demand with an empty ReplaceExistingCoreId and returns the stored master Core. The
 * tests then use that Core to add a demanded machine and open a replication session on it, or to
 * delete it. A demand that names an unknown Core to replace must throw ReplicationException and
 * leave nothing stored under the source id.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Replication;
using Replay.Core.Tests.Repositories;
using Replay.ServiceHost.Contracts.Certificates;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// A source Core pairs with the started Core (the target) by demand and replicates machines to it.
    /// </summary>
    public class DemandPairedMasterCoreTests
    {
        [Fact]
        public void AReplicationSessionOpensForADemandedMachine()
        {
            // The demanded machine is bound to repository.Id, so this test runs inside a newly
            // created repository.
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var source = ReceiveDemand();
                var machine = new ReplicatedAgentInfo { Id = Guid.NewGuid(), DisplayName = "machine", HostName = "machine" };
                // The machine has to be added by demand first, because FindReplicatedAgentById
                // looks it up on the source Core by machine.Id.
                source.ReceiveAddAgentsByDemand(new AddAgentsDemand
                {
                    MasterCoreId = source.Id,
                    DemandedAgents = new ReplicatedAgentByDemandCollection { new ReplicatedAgentByDemand { AgentInfo = machine, RepositoryId = repository.Id } }
                });

                // TotalCapacity is 1 << 20 = 1,048,576. The header names the volume by a fresh
                // GUID path plus the C: mount and carries one recovery point (Number 1) with an
                // empty set of dependent volumes. Its metadata's AgentId matches the request's
                // AgentId.
                var sessionId = source.FindReplicatedAgentById(machine.Id).StartNewVolumeImageReplicationSession(new StartVolumeImageReplicationSessionRequest
                {
                    AgentId = machine.Id,
                    TotalCapacity = 1 << 20,
                    Header = new VolumeImageHeader
                    {
                        Name = new VolumeName(@"\\?\Volume{" + Guid.NewGuid() + @"}\", "C:"),
                        DisplayName = "C:",
                        ReplayInfo = new ReplayInfo { Id = Guid.NewGuid(), Number = 1, UtcTimestamp = DateTime.UtcNow, DependentVolumeNames = new VolumeNameCollection() },
                        Metadata = new AgentMetadata { AgentId = machine.Id }
                    }
                });

                // The id returned by StartNewVolumeImageReplicationSession must resolve to a live
                // session on the same source Core.
                Assert.NotNull(source.FindVolumeImageReplicationSession(sessionId));
            });
        }

        [Fact]
        public void ADemandPairedSourceCoreIsDeleted()
        {
            StartedCore.Run(() =>
            {
                var source = ReceiveDemand();

                // Once deleted, the source Core's id must no longer be a key in AllMasterCores.
                Container.Current.Resolve<IReplicationService>().DeleteMasterCore(source, false, true);

                Assert.False(Container.Current.Resolve<RemoteCoresStorage>().AllMasterCores.ContainsKey(source.Id));
            });
        }

        [Fact]
        public void ADemandToMergeWithAnUnknownCoreLeavesNoSourceCore()
        {
            StartedCore.Run(() =>
            {
                var sourceId = Guid.NewGuid();

                // A random Guid as ReplaceExistingCoreId names a Core that was never paired, so
                // the demand is expected to fail.
                Assert.Throws<ReplicationException>(() => Demand(sourceId, Guid.NewGuid()));

                // The failed demand must not leave a half-created source Core behind under the id
                // it carried.
                Assert.False(Container.Current.Resolve<RemoteCoresStorage>().AllMasterCores.ContainsKey(sourceId));
            });
        }

        private static IRemoteMasterCore ReceiveDemand()
        {
            var sourceId = Guid.NewGuid();
            // Guid.Empty as the Core to replace makes this a plain new demand, unlike the merge
            // case tested above.
            Demand(sourceId, Guid.Empty);
            return Container.Current.Resolve<RemoteCoresStorage>().AllMasterCores[sourceId];
        }

        private static void Demand(Guid sourceId, Guid replaceExistingCoreId)
        {
            // The demand presents this Core's own client certificate, serialized, as the source's
            // certificate, so no second Core has to run.
            var certificates = Container.Current.Resolve<ICertificateService>();
            Container.Current.Resolve<IReplicationService>().HandlePairingDemand(new ReplicationPairingDemand
            {
                RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo { HostName = "source", Id = sourceId },
                ClientCertificate = certificates.SerializeCertificate(certificates.GetClientCertificate()),
                ReplaceExistingCoreId = replaceExistingCoreId
            });
        }
    }
}
