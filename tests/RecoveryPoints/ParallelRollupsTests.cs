using System;
using System.IO;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Rollups of several machines of one DVM repository, run side by side by the started Core.
    /// </summary>
    public class ParallelRollupsTests
    {
        [Fact]
        public void RollupsOfThreeMachinesOfOneRepositoryPushedTogetherAllSucceedWithTheirChainsWhole()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var agentIds = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid()).ToArray();
                var images = new IVolumeImage[agentIds.Length];
                var service = Container.Current.Resolve<IBackgroundJobService>();
                var rpfsFolder = Path.Combine(repository.Files.Single().Specification.DataPath, "rpfs");
                var filesOfNoImage = Directory.GetFiles(rpfsFolder).Length;
                // Each round adds three images of a day ten days after the last round's, so that a rollup merges the last round's.
                for (var round = 0; round < 6; round++)
                {
                    for (var agent = 0; agent < agentIds.Length; agent++)
                    {
                        for (var hour = 1; hour <= 3; hour++)
                        {
                            images[agent] = DvmVolumeImageBuildingTests.BuildImage(repository, agentIds[agent], images[agent], DateTime.UtcNow.Date.AddDays(10 * round - 70).AddHours(hour), Enumerable.Repeat((byte)hour, 8192).ToArray());
                        }
                    }

                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                    service.State = BackgroundJosProcessingState.WaitForJobsFinish;
                    var rollups = agentIds.Select(x => service.PushJobToStart(new RollupJobRequest { AgentIds = new AgentIdsCollection { x } })).ToList();
                    service.State = BackgroundJosProcessingState.Running;

                    Assert.True(rollups.All(x => x.Wait(60000) && x.Status == JobStatus.Succeeded), string.Join(", ", rollups.Select(x => x.Status)));
                    foreach (var agentId in agentIds)
                    {
                        var chain = Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => x.AgentId == agentId).OrderBy(x => x.UtcCreatedTimestamp).ToArray();
                        Assert.True(round == 0 || chain.Length < 3 * round + 3, chain.Length + " images");
                        Assert.True(chain[0].PreviousImage == null && chain.Skip(1).Zip(chain, (next, previous) => next.PreviousImage == previous).All(x => x));
                    }

                    // A maintenance reloads the repository while the merged versions may still wait in its cleaner's queue; once the
                    // cleaner is done, only each machine's own two files and each kept image's three are left, and no delete failed.
                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id });
                    var files = filesOfNoImage + 2 * agentIds.Length + 3 * Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => agentIds.Contains(x.AgentId)).Count();
                    Jobs.StartedCoreWithDatabase.Eventually(() => Directory.GetFiles(rpfsFolder).Length == files);
                    Assert.Equal(files, Directory.GetFiles(rpfsFolder).Length);
                    Assert.DoesNotContain(service.BackgroundJobsProvider.CompletedJobsInfo, x => x.JobType == BackgroundJobType.IndexFileDelete && x.Status == JobStatus.Failed);
                }
            });
        }
    }
}
