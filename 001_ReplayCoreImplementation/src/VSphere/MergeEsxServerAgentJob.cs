/*
 * Merges the virtual machine agents of one ESX server agent, the source, into another, the target,
 * and then deletes the source. InitializeJobInternal resolves both server agents and writes the
 * summary. DoJob merges each requested VM agent into the target and merges any auto-protected
 * objects. It then updates replication on remote cores that replicated the source and finally
 * deletes the source without notifying cores. UpdateReplicationStructure adds the target to each
 * such remote core, either by request or by demand, and queues the merged VMs for replication
 * there. Cancellation is checked only between these stages, not between single VM merges.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Localization.Base.Contracts;
using WCFClientBase;

namespace Replay.Core.Implementation.VSphere
{
  [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
  [BackgroundJobStaticInfo(BackgroundJobType.MergeEsxServerAgentJob, JobProgressUnitName = "machines", IsCancelable = true)]
  public class MergeEsxServerAgentJob : ChildBackgroundJob
  {
    public MergeEsxServerAgentJob(MergeEsxServerAgentJobRequest request) : base(request) { }

    public new MergeEsxServerAgentJobRequest Request
    {
      get
      {
        return (MergeEsxServerAgentJobRequest)base.Request;
      }
    }

    #region Dependencies - ExternalDependency

    [ExternalDependency]
    public IAgentsProvider AgentsProvider { get; set; }

    [ExternalDependency]
    public IEsxAgentsService EsxAgentsService { get; set; }

    [ExternalDependency]
    public IReplicationService ReplicationService { get; set; }

    [ExternalDependency]
    public IRemoteCoresProvider RemoteCoresProvider { get; set; }

    #endregion

    protected override Action JobActionInternal
    {
      get
      {
        return DoJob;
      }
    }

    private IEsxServerAgent TargetEsxServerAgent { get; set; }

    private IEsxServerAgent SourceEsxServerAgent { get; set; }

    protected override void InitializeJobInternal()
    {
      // The target comes from the request's single agent id, so Single throws unless exactly one
      // id is given; the source comes from EsxServerAgentId.
      TargetEsxServerAgent = AgentsProvider.EsxServerAgents[Request.AgentIds.Single()];
      SourceEsxServerAgent = AgentsProvider.EsxServerAgents[Request.EsxServerAgentId];
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.MergingEsxServer, SourceEsxServerAgent.DisplayName, Request.VirtualMachineAgents.Count, TargetEsxServerAgent.DisplayName);
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "In advance it is not clear which type of exception is thrown")]
    private void DoJob()
    {
      // Work is counted per VM agent: 3 requests give TotalWork 3, and Progress climbs to 3 as
      // each merge returns.
      TotalWork = ((ulong)Request.VirtualMachineAgents.Count);

      foreach (AddAgentRequest addAgentRequest in Request.VirtualMachineAgents)
      {
        EsxAgentsService.MergeEsxVirtualMachineAgent(TargetEsxServerAgent, addAgentRequest);
        Progress++;
      }

      CancellationToken.ThrowIfCancellationRequested();

      if (Request.AutoProtectedObjects.Any())
      {
        EsxAgentsService.MergeAutoProtectedObjects(TargetEsxServerAgent, Request.AutoProtectedObjects);
      }

      // A replication failure is logged and raised as an event but does not stop the job, so the
      // source is still deleted afterwards.
      try
      {
        CancellationToken.ThrowIfCancellationRequested();
        UpdateReplicationStructure();
      }
      catch (Exception e)
      {
        Logger.DebugException(e, $"Failed to add vCenter '{TargetEsxServerAgent.DisplayName}' ({TargetEsxServerAgent.Id}) to replication");
        EventGenerator.GenerateEvent<AddingAgentToRemoteSlaveCoreFailedEvent, AgentReplicationEventDetailsInfo>(
          new AgentReplicationEventDetailsInfo(TargetEsxServerAgent.DisplayName)
          {
            ErrorDetails = new ServerError(e),
          });
      }

      CancellationToken.ThrowIfCancellationRequested();

      // Deletion comes last, so the source is still present while UpdateReplicationStructure looks
      // it up on remote cores and reads its repository relationship.
      SourceEsxServerAgent.Delete(cleanupAgent: true, notifyCores: false);
    }

    private void UpdateReplicationStructure()
    {
      // Only remote cores that already replicate the source are touched; all others are left as
      // they are.
      var remoteCoresWithVcenter = RemoteCoresProvider.AllSlaveCores.Values.Where(x => x.FindReplicatedAgentById(SourceEsxServerAgent.Id) != null);
      foreach (var remoteSlaveCore in remoteCoresWithVcenter)
      {
        var newVmAgentInRemoteCore = remoteSlaveCore.FindReplicatedAgentById(TargetEsxServerAgent.Id);
        bool isVCenterAlreadyAdded = newVmAgentInRemoteCore != null;

        // If the target is not yet on the remote core, it is added by request when that core's
        // configuration was requested, and by demand otherwise. When the target is already there,
        // neither branch runs.
        if (!isVCenterAlreadyAdded && remoteSlaveCore.RemoteSlaveCoreConfiguration.WasRequested)
        {
          var addAgentsRequest = new AddAgentsRequest
          {
            MasterCoreId = remoteSlaveCore.Id,
          };
          addAgentsRequest.RequestedAgents.Add(new ReplicatedAgentByRequest
          {
            AgentInfo = new ReplicatedAgentInfo
            {
              Id = TargetEsxServerAgent.Id,
              DisplayName = TargetEsxServerAgent.DisplayName,
            },
            MachineFlags = TargetEsxServerAgent.MachineFlags,
          });
          remoteSlaveCore.AddAgentsByRequest(addAgentsRequest);
        }
        else if (!isVCenterAlreadyAdded)
        {
          ICoreReplicationClient coreReplicationClient = remoteSlaveCore.GetCoreReplicationClient();

          // The demand reuses the repository the remote core holds for the source. First throws
          // when no relationship exists for the source, and the catch in DoJob reports that as a
          // replication failure.
          AgentRepositoryRelationship agentRepositoryRelationship = coreReplicationClient
            .GetAgentRepositoryRelationships(ReplicationService.GetCoreSummaryInfo())
            .First(x => x.AgentId == SourceEsxServerAgent.Id);

          var addAgentsDemand = new AddAgentsDemand
          {
            MasterCoreId = remoteSlaveCore.Id,
          };
          addAgentsDemand.DemandedAgents.Add(new ReplicatedAgentByDemand
          {
            AgentInfo = new ReplicatedAgentInfo
            {
              Id = TargetEsxServerAgent.Id,
              DisplayName = TargetEsxServerAgent.DisplayName,
            },
            MachineFlags = TargetEsxServerAgent.MachineFlags,
            RepositoryId = agentRepositoryRelationship.RepositoryId
          });
          remoteSlaveCore.AddAgentsByDemand(addAgentsDemand);
        }

        // This runs even when the target was already present. Each merged VM is queued only on
        // cores that already know it, without forcing and without fixing orphans.
        foreach (Guid agentId in Request.VirtualMachineAgents.Select(x => x.Descriptor.Id))
        {
          var remoteAgent = remoteSlaveCore.FindReplicatedAgentById(agentId);
          if (remoteAgent != null)
          {
            remoteAgent.AddToReplicationQueue(isForced: false, forceFixOrphans: false);
          }
        }
      }
    }
  }
}
