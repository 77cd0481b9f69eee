/*
 * Adds one ESX virtual machine as a protected agent under an ESX server agent, retrying vCenter
 * failures. InitializeJobInternal resolves the server agent from the request's single id and sets
 * the summary and pending phase. DoJob then loops on the add call until it succeeds, the retry
 * budget runs out, or an error that is not retried occurs. Failures are recorded in Status and
 * FailureReasonException and the method returns rather than throwing, except for cancellation. On
 * some failures, IgnoreVirtualMachineByAutoProtect adds the machine to the ignored list in the
 * server's protection settings.
 */
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using System;
using System.Linq;
using System.Threading;

namespace Replay.Core.Implementation.VSphere
{
  [BackgroundJobStaticInfo(BackgroundJobType.ProtectEsxVirtualMachineJob, JobProgressUnitName = "none", IsCancelable = true)]
  public class ProtectEsxVirtualMachineJob : ChildBackgroundJob
  {
    /// <summary>
    /// With MaxRetryNumber 5, a machine gets at most five attempts and at most four waits of 60
    /// seconds between them.
    /// </summary>
    private const int RetryIntervalInSeconds = 60;
    private const int MaxRetryNumber = 5;

    public ProtectEsxVirtualMachineJob(ProtectEsxVirtualMachineJobRequest request) : base(request) { }

    #region Properties

    public new ProtectEsxVirtualMachineJobRequest Request
    {
      get
      {
        return (ProtectEsxVirtualMachineJobRequest)base.Request;
      }
    }

    #endregion

    #region Dependencies - ExternalDependency

    [ExternalDependency]
    public IAgentsProvider AgentsProvider { get; set; }

    [ExternalDependency]
    public IEsxAgentsService EsxAgentsService { get; set; }

    [ExternalDependency]
    public IVSphereService VSphereService { get; set; }
    #endregion

    protected override Action JobActionInternal
    {
      get
      {
        return DoJob;
      }
    }

    private IEsxServerAgent EsxServer { get; set; }

    protected override void InitializeJobInternal()
    {
      EsxServer = AgentsProvider.EsxServerAgents[Request.AgentIds.Single()];
      Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingVirtualMachine, Request.VirtualMachineAgentRequest.Descriptor.DisplayName);
      Phase = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.PendingPhase);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is logged and stored for future access. Child job should not fail other child jobs.")]
    private void DoJob()
    {
      int retryNumber = 0;
      AddAgentRequest vmRequest = Request.VirtualMachineAgentRequest;
      // The credentials on the descriptor are replaced with a new MetadataCredentials before the
      // first attempt and kept for every retry.
      vmRequest.Descriptor.MetadataCredentials = new MetadataCredentials();

      Phase = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingPhase);

      while (retryNumber < MaxRetryNumber)
      {
        var waitForRetry = false;

        try
        {
          try
          {
            CancellationToken.ThrowIfCancellationRequested();
            IEsxVirtualMachineAgent vm = EsxAgentsService.AddEsxVirtualMachineAgent(EsxServer, vmRequest, CancellationToken);
            // The auto-protect flag is stored on the new agent only after the add returns; break
            // then ends the loop on success.
            vm.Configuration.EsxVirtualMachineProtectionSettings.Change(s => s.IsAutoProtected = Request.IsAutoProtected, true);
            break;
          }
          catch (OperationCanceledException)
          {
            Logger.Warn("Protection for {0} has been cancelled.", vmRequest.Descriptor.DisplayName);
            throw;
          }
          catch (VcenterMaxSnapshotCountException e)
          {
            Logger.ErrorException(e, SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorProtectVirtualMachine, vmRequest.Descriptor.DisplayName));
            FailureReasonException = e;
            Status = Replay.Reporting.Contracts.JobStatus.Failed;
            break;
          }
          catch (VcenterException e)
          {
            // Trace: failures on attempts 1 to 4 raise retryNumber to 1 through 4 and set
            // waitForRetry. A fifth failure makes retryNumber equal MaxRetryNumber, so the job
            // fails and the machine is ignored.
            retryNumber++;
            Logger.WarnException(e, SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorProtectVirtualMachine, vmRequest.Descriptor.DisplayName));
            if (retryNumber == MaxRetryNumber)
            {
              FailureReasonException = e;
              Status = Replay.Reporting.Contracts.JobStatus.Failed;

              IgnoreVirtualMachineByAutoProtect();

              break;
            }
            else
            {
              waitForRetry = true;
            }
          }
          catch (InvalidOperationException e)
          {
            Logger.ErrorException(e, SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVirtualMachineNotFound, vmRequest.Descriptor.DisplayName));
            FailureReasonException = e;
            Status = Replay.Reporting.Contracts.JobStatus.Failed;
            break;
          }
          catch (Exception e)
          {
            // Any other error fails the job at once, but, unlike the cases above, it also adds the
            // machine to the ignored list.
            Logger.ErrorException(e, SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorProtectVirtualMachine, vmRequest.Descriptor.DisplayName));

            IgnoreVirtualMachineByAutoProtect();

            FailureReasonException = e;
            Status = Replay.Reporting.Contracts.JobStatus.Failed;
            break;
          }
        }
        finally
        {
          // This runs after every attempt, including a successful one. An agent registered under
          // the requested id but with no ESX server agent is deleted without cleanup before the
          // next attempt or return.
          Guid agentId = Request.VirtualMachineAgentRequest.Descriptor.Id;

          if (AgentsProvider.EsxVirtualMachineAgents.TryGetValue(agentId, out var vm) &&
              vm.EsxServerAgent == null)
          {
            vm.Delete(cleanupAgent: false, notifyCores: false);
          }

          if (waitForRetry)
          {
            // The wait happens in finally after that cleanup and is a plain sleep, so cancellation
            // is only noticed at the next attempt's check.
            Thread.Sleep(TimeSpan.FromSeconds(RetryIntervalInSeconds));
          }
        }
      }
    }

    private void IgnoreVirtualMachineByAutoProtect()
    {
      // The lookup result must be an IEsxServerInternal to reach its machine list; anything else,
      // including null, only logs a warning.
      if (!(VSphereService.GetEsxServer(Request.VirtualMachineAgentRequest.Descriptor) is IEsxServerInternal esxServerInternal))
      {
        Logger.Warn("Unable to get access to {0}", Request.VirtualMachineAgentRequest.Descriptor.HostUri);
        return;
      }

      // The machine is matched by comparing its location Uri with the descriptor's HostUri;
      // SingleOrDefault throws if more than one machine matches.
      IEsxVirtualMachine virtualMachine = esxServerInternal.VirtualMachines.SingleOrDefault(vm => vm.GetShortSummary().Location.Uri == Request.VirtualMachineAgentRequest.Descriptor.HostUri);

      if (virtualMachine == null)
      {
        Logger.Warn("Unable to find virtual machine {0}", Request.VirtualMachineAgentRequest.Descriptor.HostUri);
        return;
      }

      AgentEsxServerProtectionSettings esxServerProtectionSettings = EsxServer.Configuration.EsxServerProtectionSettings.Get();

      // Without protection settings on the server, there is nowhere to record the ignored machine,
      // so nothing is changed.
      if (esxServerProtectionSettings == null)
        return;

      // The settings are written back only when TryAddIgnoredVirtualMachine returns true;
      // otherwise the copy that was read is dropped unsaved.
      if (esxServerProtectionSettings.TryAddIgnoredVirtualMachine(virtualMachine.Uuid))
      {
        EsxServer.Configuration.EsxServerProtectionSettings.Set(esxServerProtectionSettings);
      }
    }
  }
}
