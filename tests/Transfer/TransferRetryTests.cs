using System;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Transfer;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A transfer queued again after failed tries: its job counts the earlier starts, as the job base reads them.
    /// </summary>
    public class TransferRetryTests
    {
        [Fact]
        public void TheThirdTryOfATransferIsItsThirdStart()
        {
            StartedCore.Run(() =>
            {
                var agentId = Guid.NewGuid();
                Container.Current.Resolve<IAgentsStorage>().Add(new Fake<IProtectedAgent>().Returns("get_Id", agentId).Returns("get_DisplayName", "machine01")
                    .Returns("GetCachedMetadata", new AgentMetadata()).Returns("GetAgentClient", new Fake<IAgentClient>().Object).Object);
                // As the transfer queue converts a request on its third try.
                var request = new TransferJobRequest
                {
                    AgentIds = new AgentIdsCollection { agentId },
                    VolumeNames = new VolumeNameCollection { new VolumeName { GuidName = "C:" } },
                    StorageConfiguration = new AgentProtectionStorageConfiguration(),
                    JobStartsCount = 2
                };

                var job = Container.Current.Resolve<IBackgroundJobInstanceBuilder>().CreateJob(request);

                Assert.Equal(3u, ((BackgroundJobRequest)job.Request).JobStartsCount);
            });
        }
    }
}
