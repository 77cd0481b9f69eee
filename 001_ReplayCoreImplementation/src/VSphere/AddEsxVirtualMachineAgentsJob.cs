using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.VSphere
{
  /// <summary>
  /// Protects virtual machines of an ESXi server or vCenter: one <see cref="ProtectEsxVirtualMachineJob"/> child per
  /// machine, as many at once as the request allows.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
  [BackgroundJobStaticInfo(BackgroundJobType.AddEsxVirtualMachineAgents, JobProgressUnitName = "machines", IsCancelable = true)]
  public class AddEsxVirtualMachineAgentsJob : ParentBackgroundJob
  {
    public AddEsxVirtualMachineAgentsJob(AddEsxVirtualMachineAgentsJobRequest request) : base(request)
    {
    }

    public new AddEsxVirtualMachineAgentsJobRequest Request
    {
      get
      {
        return (AddEsxVirtualMachineAgentsJobRequest)base.Request;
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
      // The request's single agent is the server the machines belong to.
      var esxServerAgent = AgentsProvider.EsxServerAgents[Request.AgentIds.Single()];
      // One unit of work per machine, the same unit Progress counts.
      TotalWork = (ulong)Request.VirtualMachines.Count;
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingVirtualMachines, Request.VirtualMachines.Count);

      foreach (var virtualMachine in Request.VirtualMachines)
      {
        var childRequest = new ProtectEsxVirtualMachineJobRequest
        {
          ParentBackgroundJob = this,
          VirtualMachineAgentRequest = virtualMachine,
          IsAutoProtected = Request.IsAutoProtected
        };
        childRequest.AgentIds.Add(esxServerAgent.Id);
        AddChildJob((IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(childRequest));
      }
    }

    protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
    {
      // Counts finished children rather than adding up, so repeated events give the same value; 3
      // of 10 done gives Progress 3 against TotalWork 10.
      Progress = (ulong)ChildJobs.OfType<ProtectEsxVirtualMachineJob>().Count(job => job.IsDone);
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failed machine must not stop the others; its job keeps the error")]
    private void DoJob()
    {
      var parallelOptions = new ParallelOptions
      {
        CancellationToken = CancellationToken,
        MaxDegreeOfParallelism = Math.Max(1, Request.ParallelProtectVirtualMachineJobsCount),
      };

      // Lazy: a child starts only when Parallel.ForEach takes it, so at most
      // MaxDegreeOfParallelism machines are being protected at once.
      var tasks = ChildJobs.Select(x =>
      {
        x.StartJob();
        return x.Task;
      });

      var exceptions = new ConcurrentQueue<Exception>();
      // SingleItemPartitioner hands out one child at a time, so a worker never takes a batch and
      // starts children ahead of its turn.
      Parallel.ForEach(
        SingleItemPartitioner.Create(tasks),
        parallelOptions,
        x =>
        {
          try
          {
            // Cancellation is rethrown so the loop stops; any other failure is gathered so the
            // remaining machines still run.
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

      // All failures are thrown together once every started machine is done; with none the job
      // succeeds.
      if (exceptions.Any())
      {
        throw new AggregateException(exceptions);
      }
    }
  }
}
