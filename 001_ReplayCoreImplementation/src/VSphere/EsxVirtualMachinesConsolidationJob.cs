/*
 * Consolidates snapshots for a set of ESX virtual machine agents by running one child
 * consolidation job per agent, with a bound on how many run at once. InitializeJobInternal sets
 * the summary and total work from the requested ids and builds the children before DoJob runs.
 * DoJob starts each child and waits on it. OnChildJobChanged recounts finished children into
 * Progress whenever a child reports a change. Child failures are collected and rethrown together
 * once every child has been waited on, while cancellation ends the wait early.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.VSphere
{
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
  [BackgroundJobStaticInfo(BackgroundJobType.EsxVirtualMachinesConsolidationJob, JobProgressUnitName = "machines", IsCancelable = true)]
  public class EsxVirtualMachinesConsolidationJob : ParentBackgroundJob
  {
    public EsxVirtualMachinesConsolidationJob(EsxVirtualMachinesConsolidationJobRequest request) : base(request)
    {
    }

    public new EsxVirtualMachinesConsolidationJobRequest Request
    {
      get
      {
        return (EsxVirtualMachinesConsolidationJobRequest)base.Request;
      }
    }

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
      var agentsCount = Request.AgentIds.Count;
      // TotalWork is the count of requested ids, which OnChildJobChanged measures finished
      // children against.
      TotalWork = ((ulong)agentsCount);
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ConsolidatingSnapshotsForVirtualMachines, agentsCount);

      CreateChildJobs();
    }

    protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
    {
      // Progress is recomputed from scratch on each change, so with 5 children of which 2 are done
      // it becomes 2 no matter how many change events arrived.
      var progressCount = (ulong)ChildJobs.OfType<ChildConsolidationJob>().Count(job => job.IsDone);
      Progress = progressCount;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We will throw all exceptions as an aggregate")]
    private void DoJob()
    {
      var parallelOptions = new ParallelOptions()
      {
        CancellationToken = CancellationToken,
        MaxDegreeOfParallelism = Request.SimultaneousJobsCount,
      };

      // Select is lazy, so each child is started only when a parallel worker pulls it from the
      // partitioner. Together with MaxDegreeOfParallelism this caps how many children run at once:
      // with a limit of 2, the third child stays unstarted until a slot frees.
      var tasks = ChildJobs.Select(x =>
      {
        x.StartJob();
        return x.Task;
      });
      var exceptions = new ConcurrentQueue<Exception>();

      Parallel.ForEach(
        SingleItemPartitioner.Create(tasks),
        parallelOptions,
        x =>
        {
          // Cancellation is rethrown so it ends the loop rather than being collected as a child
          // failure. Other exceptions are queued, so one failed child does not stop the others
          // from being waited on.
          try
          {
            x.Wait(CancellationToken);
          }
          catch (OperationCanceledException)
          {
            throw;
          }
          catch (Exception e)
          {
            exceptions.Enqueue(e);
          }
        });

      // Failures surface only after every child was waited on, as one AggregateException holding
      // all of them.
      if (exceptions.Any())
      {
        throw new AggregateException(exceptions);
      }
    }

    private void CreateChildJobs()
    {
      // Agents are chosen by scanning the provider's agents, so each matching agent gets exactly
      // one child even if its id repeats in the request, and ids with no agent get none.
      List<IEsxVirtualMachineAgent> agents = AgentsProvider.EsxVirtualMachineAgents.Values.Where(a => Request.AgentIds.Contains(a.Id)).ToList();

      foreach (IEsxVirtualMachineAgent agent in agents)
      {
        var childRequest = new ChildConsolidationJobRequest { ParentBackgroundJob = this };
        childRequest.AgentIds.Add(agent.Id);

        var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(childRequest);
        AddChildJob(childJob);
      }
    }
  }
}
