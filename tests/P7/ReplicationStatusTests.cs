using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Replication;
using Replay.ServiceHost.Contracts.Certificates;
using Xunit;

namespace Replay.Core.Tests.P7
{
    /// <summary>
    /// The replication status that each side of a pairing shows and sends, in the started Core.
    /// </summary>
    public class ReplicationStatusTests
    {
        [Fact]
        public void ATargetCoreAddedByPairingShowsItsStatus()
        {
            StartedCore.Run(() =>
            {
                // Made as a pairing request or demand to another Core makes it.
                var target = Container.Current.Resolve<IRemoteSlaveCoreFactory>().Create(new Uri("https://localhost:1/target/"), TimeSpan.FromMinutes(1), true);

                Assert.Empty(target.GetInfo(false).Agents);
                Assert.Empty(target.GetSummaryInfo().Agents);
            });
        }

        [Fact]
        public void TheStatusSentToASourceCoreListsItsMachines()
        {
            StartedCore.Run(() =>
            {
                var certificates = Container.Current.Resolve<ICertificateService>();
                var sourceId = Guid.NewGuid();
                Container.Current.Resolve<IReplicationService>().HandlePairingRequest(new ReplicationPairingRequest
                {
                    RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo { HostName = "source", Id = sourceId },
                    ClientCertificate = certificates.SerializeCertificate(certificates.GetClientCertificate())
                });
                var source = Container.Current.Resolve<RemoteCoresStorage>().AllMasterCores[sourceId];
                var machine = new ReplicatedAgentInfo { Id = Guid.NewGuid(), DisplayName = "machine", HostName = "machine" };
                source.ReceiveAddAgentsByRequest(new AddAgentsRequest
                {
                    MasterCoreId = sourceId,
                    RequestedAgents = new ReplicatedAgentByRequestCollection { new ReplicatedAgentByRequest { AgentInfo = machine } }
                });

                Assert.Equal(machine.Id, Assert.Single(source.SyncPairingStatus(null).Agents).AgentInfo.Id);
            });
        }
    }
}
