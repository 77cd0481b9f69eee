/*
 * Registers a fake protected agent whose agent client hands out a fake cloud transfer client that
 * throws on TakeSnapshot. It then builds a TransferJob for that agent whose storage names the
 * cloud repository id and has cloud transfer enabled. Running the job's non-public action directly
 * must surface that same exception, and the fake must have recorded a TakeSnapshot call.
 */
using System;
using System.Reflection;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Transfer;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A transfer straight to the cloud (its request names the cloud repository) takes the snapshot through the machine's
    /// cloud transfer client.
    /// </summary>
    public class CloudTransferJobTests
    {
        [Fact]
        public void ATransferToTheCloudTakesItsSnapshotThroughTheCloudClient()
        {
            StartedCore.Run(() =>
            {
                // The instance is kept so that Assert.Same checks identity rather than only the
                // exception type.
                var snapshotRefused = new InvalidOperationException("the machine is a stand-in");
                var cloudClient = new Fake<ICloudTransferAgentClient>().On("TakeSnapshot", _ => { throw snapshotRefused; });
                var agentId = Guid.NewGuid();
                var agents = Container.Current.Resolve<IAgentsStorage>();
                // The agent supplies an id, a display name, empty cached metadata and the client
                // chain leading to the cloud client.
                agents.Add(new Fake<IProtectedAgent>().Returns("get_Id", agentId).Returns("get_DisplayName", "machine01")
                    .Returns("GetCachedMetadata", new AgentMetadata())
                    .Returns("GetAgentClient", new Fake<IAgentClient>().Returns("GetCloudTransferAgentClient", cloudClient.Object).Object).Object);
                var request = new TransferJobRequest
                {
                    AgentIds = new AgentIdsCollection { agentId },
                    VolumeNames = new VolumeNameCollection { new VolumeName { GuidName = "C:" } },
                    StorageConfiguration = new AgentProtectionStorageConfiguration { RepositoryId = TransferServiceConstants.CloudRepositoryId },
                    TransferConfiguration = new AgentTransferConfiguration { EnableCloudTransfer = true }
                };
                var job = (TransferJob)Container.Current.Resolve<IBackgroundJobInstanceBuilder>().CreateJob(request);

                // JobActionInternal is read from the BackgroundJob base type, so the job's work
                // runs on the test thread and its exception reaches Assert.Throws.
                var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);

                Assert.Same(snapshotRefused, Assert.Throws<InvalidOperationException>(action));
                Assert.Contains("TakeSnapshot", cloudClient.Calls);
            });
        }
    }
}
