using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using VimApi;

namespace Replay.Core.Implementation.VSphere
{
  /// <summary>
  /// Fixes the allocated-blocks map of one ESXi virtual machine, a child of <see cref="FixEsxVirtualMachineAllocatedBlocksJob"/>:
  /// changed block tracking is switched off, its files deleted and switched on again, so that the server answers
  /// allocated-blocks queries from fresh tracking data; then the machine's metadata, with its volumes' used
  /// capacity, is read again.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
  [BackgroundJobStaticInfo(BackgroundJobType.FixVmAllocatedBlocksJob, JobProgressUnitName = "percent")]
  public class ChildFixEsxVirtualMachineAllocatedBlocksJob : ChildBackgroundJob
  {
    public ChildFixEsxVirtualMachineAllocatedBlocksJob(ChildFixEsxVirtualMachineAllocatedBlocksJobRequest request) : base(request)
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
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ResetingEsxVirtualMachineCbtJob, Agent.DisplayName);
    }

    private void DoJob()
    {
      var client = Agent.GetAgentClient() as IEsxVirtualMachineAgentClientInternal;
      if (client == null)
      {
        throw new InvalidOperationException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVirtualMachineNotFound, Agent.DisplayName));
      }

      client.Reconfigure(new VirtualMachineConfigSpec { changeTrackingEnabled = false, changeTrackingEnabledSpecified = true, deviceChange = new VirtualDeviceConfigSpec[0] }, CancellationToken);
      Progress = 25;
      client.DeleteChangeTrackingFiles(CancellationToken);
      Progress = 50;
      client.EnableChangeBlockTracking(CancellationToken);
      Progress = 75;
      Agent.ForceMetadataCacheUpdate();
      Progress = 100;
    }
  }
}
