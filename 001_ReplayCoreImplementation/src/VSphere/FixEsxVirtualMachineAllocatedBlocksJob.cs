/*
 * Runs a parent job that fixes allocated blocks for the requested ESX virtual machines, using one
 * child job per matching agent. InitializeJobInternal sets the summary and total work and creates
 * the children. DoJob then runs them strictly one after another, starting each and blocking until
 * it finishes before the next begins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.VSphere
{
  [BackgroundJobStaticInfo(BackgroundJobType.FixVmAllocatedBlocksJob, JobProgressUnitName = "percent")]
  public class FixEsxVirtualMachineAllocatedBlocksJob : ParentBackgroundJob
  {
    public FixEsxVirtualMachineAllocatedBlocksJob(FixEsxVirtualMachineAllocatedBlocksJobRequest request) : base(request) { }

    #region Dependencies - ExternalDependency

    [ExternalDependency]
    public IAgentsProvider AgentsProvider { get; set; }

    [ExternalDependency]
    public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

    #endregion

    protected override Action JobActionInternal
    {
      get
      {
        return DoJob;
      }
    }

    protected override void InitializeJobInternal()
    {
      int agentsCount = Request.AgentIds.Count;
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.FixEsxVirtualMachineAllocatedBlocksJob, agentsCount);
      TotalWork = ((ulong)agentsCount);

      CreateChildJobs();
    }

    private void DoJob()
    {
      // Children run in creation order with no overlap. If StartJob or Wait throws, the loop ends
      // there and later children are never started.
      foreach (var childJob in ChildJobs)
      {
        childJob.StartJob();
        childJob.Wait();
      }
    }

    private void CreateChildJobs()
    {
      // Each agent whose id is in the request gets one child whose request holds only that id and
      // points back to this parent; repeated ids still yield one child per agent.
      List<IEsxVirtualMachineAgent> agents = AgentsProvider.EsxVirtualMachineAgents.Values.Where(a => Request.AgentIds.Contains(a.Id)).ToList();

      foreach (IEsxVirtualMachineAgent agent in agents)
      {
        var childRequest = new ChildFixEsxVirtualMachineAllocatedBlocksJobRequest { ParentBackgroundJob = this };
        childRequest.AgentIds.Add(agent.Id);

        var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(childRequest);
        AddChildJob(childJob);
      }
    }
  }
}
