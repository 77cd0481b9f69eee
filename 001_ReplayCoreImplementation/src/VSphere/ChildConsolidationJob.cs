using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.VSphere
{
  /// <summary>
  /// Consolidates the snapshot disks of one ESXi virtual machine, a child of <see cref="EsxVirtualMachinesConsolidationJob"/>.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
  [BackgroundJobStaticInfo(BackgroundJobType.EsxVirtualMachinesConsolidationJob, JobProgressUnitName = "percent", IsCancelable = true)]
  public class ChildConsolidationJob : ChildBackgroundJob
  {
    public ChildConsolidationJob(ChildConsolidationJobRequest request) : base(request)
    {
    }

    [ExternalDependency]
    public IAgentsProvider AgentsProvider { get; set; }

    protected override Action JobActionInternal
    {
      get
      {
        return DoJob;
      }
    }

    private IEsxVirtualMachineAgent Agent { get; set; }

    protected override void InitializeJobInternal()
    {
      Agent = AgentsProvider.EsxVirtualMachineAgents[Request.AgentIds.Single()];
      TotalWork = 100;
      Summary = SafeFormatter.Format(
        VSphereLocalization.Culture,
        VSphereLocalization.ConsolidatingSnapshotsForVirtualMachineFromEsxServer,
        Agent.DisplayName,
        Agent.EsxServerAgent == null ? string.Empty : Agent.EsxServerAgent.DisplayName);
    }

    private void DoJob()
    {
      var client = Agent.GetAgentClient() as IEsxVirtualMachineAgentClient;
      if (client == null)
      {
        throw new InvalidOperationException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVirtualMachineNotFound, Agent.DisplayName));
      }

      if (!client.IsConsolidationNeeded)
      {
        Logger.Info(VSphereLocalization.NoConsolidationNeededVirtualMachinesWereDetectedReason);
        Progress = TotalWork;
        return;
      }

      client.ConsolidateDisks((done, total) => Progress = total > 0 ? (ulong)done * 100 / (ulong)total : 0, CancellationToken);
    }
  }
}
