/*
 * Adds three protected machines to a started Core and deletes two of them with a delete job. The
 * second action passed to StartedCore.Run runs after the Core restarts on the same data folder,
 * and checks that only "kept" is still listed.
 */
using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Agents;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Removing machines from the started Core, which is then started again on the same data folder.
    /// </summary>
    public class AgentRemovalTests
    {
        [Fact]
        public void RemovedMachinesStayRemovedAfterARestart()
        {
            StartedCore.Run(
                () =>
                {
                    // ToList runs the lambda for all three names now, so every machine exists
                    // before the delete job is pushed.
                    var ids = new[] { "sales", "mail", "kept" }.Select(name =>
                    {
                        var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = name, HostUri = new Uri("https://" + name + ":8006/apprecovery/api/agent/") };
                        var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                        agent.Configuration.ProtectionSettings.Set(settings);
                        Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);
                        return agent.Id;
                    }).ToList();

                    // Only ids[0] and ids[1] go into the request ("sales" and "mail"), leaving
                    // "kept" untouched.
                    var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(new DeleteAgentJobRequest { AgentIds = new AgentIdsCollection { ids[0], ids[1] } });
                    // Blocks until the job ends, so its status is final when it is checked.
                    job.Wait();

                    Assert.Equal(JobStatus.Succeded, job.Status);
                },
                () => Assert.Equal(new[] { "kept" }, Container.Current.Resolve<IAgentsService>().GetAgentInfos().Select(x => x.DisplayName)));
        }
    }
}
