/*
 * Tests the pairing-request path, in which the started Core receives a request from a source Core
 * and holds it until it is answered. ReceiveRequest sends a request with a fresh source id and
 * this Core's serialized client certificate. It then fetches the stored master Core by that id.
 * One test refuses the request and checks that the state moves from PairingPending to
 * ReplicationDenied. The other adds a machine by request and checks that it shows both in the
 * pending request and in the status synced back to the source.
 */
using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Replication;
using Replay.ServiceHost.Contracts.Certificates;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    /// <summary>
    /// A source Core asks the started Core (the target) to pair and to replicate machines to it.
    /// </summary>
    public class IncomingPairingRequestTests
    {
        [Fact]
        public void ARequestWaitsForAnAnswerAndIsDeniedWhenRefused()
        {
            StartedCore.Run(() =>
            {
                var source = ReceiveRequest();

                Assert.Equal(ReplicationPairingState.PairingPending, source.State);
                // A response with Approved false is the refusal, and it is matched to the pending
                // request by RequestId.
                Container.Current.Resolve<IReplicationService>().RespondToPairingRequest(source.RequestId, new PendingReplicationPairingResponse { Approved = false });
                Assert.Equal(ReplicationPairingState.ReplicationDenied, source.State);
            });
        }

        [Fact]
        public void TheMachinesOfAPendingRequestAreListedAndSentToTheSourceCore()
        {
            StartedCore.Run(() =>
            {
                var source = ReceiveRequest();
                var machine = new ReplicatedAgentInfo { Id = Guid.NewGuid(), DisplayName = "machine", HostName = "machine" };
                // The machine is added while the pairing is still pending, before any answer is
                // given.
                source.ReceiveAddAgentsByRequest(new AddAgentsRequest
                {
                    MasterCoreId = source.Id,
                    RequestedAgents = new ReplicatedAgentByRequestCollection { new ReplicatedAgentByRequest { AgentInfo = machine } }
                });

                // Assert.Single fails unless exactly one agent is listed, and then returns it for
                // the id check.
                Assert.Equal(machine.Id, Assert.Single(source.GetPendingPairingRequest().AgentsRequest.RequestedAgents).AgentInfo.Id);
                // The same single machine must appear in the pairing status returned to the source
                // Core.
                Assert.Equal(machine.Id, Assert.Single(source.SyncPairingStatus(null).Agents).AgentInfo.Id);
            });
        }

        private static IRemoteMasterCore ReceiveRequest()
        {
            var certificates = Container.Current.Resolve<ICertificateService>();
            var sourceId = Guid.NewGuid();
            Container.Current.Resolve<IReplicationService>().HandlePairingRequest(new ReplicationPairingRequest
            {
                RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo { HostName = "source", Id = sourceId },
                ClientCertificate = certificates.SerializeCertificate(certificates.GetClientCertificate())
            });
            return Container.Current.Resolve<RemoteCoresStorage>().AllMasterCores[sourceId];
        }
    }
}
