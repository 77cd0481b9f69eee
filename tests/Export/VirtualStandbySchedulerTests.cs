/*
 * Test in a started Core that adding a volume image for a machine with an allowed export
 * configuration places an export entry for that machine in the export queue. The machine is
 * created through IAgentFactory and registered with IAgentsService. It is given its export
 * configuration before the image is added to IRecoveryPointsStorage. The queue is read straight
 * after AddVolumeImage.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Export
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
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                // The protection settings are also stored in the agent's configuration, not only
                // passed to the factory.
                agent.Configuration.ProtectionSettings.Set(settings);
                Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);
                var agentId = agent.Id;
                // Set as the Core's machines keep it (the export queue and the machine read it there too).
                var location = new VmwareWorkstationVirtualMachineLocation { Path = System.IO.Path.GetTempPath(), Name = "standby" };
                // IsAllowed is true and the target is a Workstation location in the temp folder
                // with 2048 MB of RAM.
                agent.Configuration.OfExport.Set(new AgentExportConfiguration { AgentId = agentId, IsAllowed = true, Location = location, RamInMegabytes = 2048 });
                // The fake image belongs to this agent and has a fresh repository id and the
                // current UTC time. Its header carries a ReplayInfo, while ReadHeader returns an
                // empty header.
                var image = new Fake<IVolumeImageInternal>()
                    .Returns("get_Id", "img-1")
                    .Returns("get_AgentId", agentId)
                    .Returns("get_RepositoryId", Guid.NewGuid())
                    .Returns("get_UtcCreatedTimestamp", DateTime.UtcNow)
                    .Returns("get_Header", new VolumeImageHeader { ReplayInfo = new ReplayInfo() })
                    .Returns("ReadHeader", new VolumeImageHeader());

                Container.Current.Resolve<IRecoveryPointsStorage>().AddVolumeImage(image.Object);

                // Exactly one queue entry belongs to this agent.
                var entry = Assert.Single(Container.Current.Resolve<IExportQueueService>().GetQueueContents(), e => e.AgentId == agentId);
                // The entry's export request covers this agent alone.
                Assert.Equal(new[] { agentId }, entry.ExportJobRequest.AgentIds);
                Assert.True(entry.ExportJobRequest.InvolvesAgentId(agentId));
            });
        }
    }
}
