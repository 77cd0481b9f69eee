using System;
using System.Linq;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.P8
{
    /// <summary>
    /// Virtual standby in the started Core: a new recovery point of a machine with an allowed export configuration is queued for export.
    /// </summary>
    public class VirtualStandbySchedulerTests
    {
        [Fact]
        public void ANewRecoveryPointIsQueuedForExportOfItsMachine()
        {
            StartedCore.Run(() =>
            {
                var agentId = Guid.NewGuid();
                var location = new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01", Name = "standby", Description = "hv01" };
                Container.Current.Resolve<IExportConfigurationService>().SetAgentExportConfiguration(new AgentExportConfiguration { AgentId = agentId, IsAllowed = true, Location = location });
                var image = new Fake<IVolumeImageInternal>()
                    .Returns("get_Id", "img-1")
                    .Returns("get_AgentId", agentId)
                    .Returns("get_RepositoryId", Guid.NewGuid())
                    .Returns("get_UtcCreatedTimestamp", DateTime.UtcNow)
                    .Returns("get_Header", new VolumeImageHeader { ReplayInfo = new ReplayInfo() })
                    .Returns("ReadHeader", new VolumeImageHeader());

                Container.Current.Resolve<IRecoveryPointsStorage>().AddVolumeImage(image.Object);

                var entry = Assert.Single(Container.Current.Resolve<IExportQueueService>().GetQueueContents(), e => e.AgentId == agentId);
                Assert.Equal(new[] { agentId }, entry.ExportJobRequest.AgentIds);
                Assert.True(entry.ExportJobRequest.InvolvesAgentId(agentId));
            });
        }
    }
}
