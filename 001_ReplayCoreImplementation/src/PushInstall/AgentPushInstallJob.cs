/*
 * Runs a cancelable background job that deploys the agent to one target machine through a deploy
 * executor. It copies the executor's progress into the job's Progress, Phase and Summary.
 * InitializeJobInternal must run first: it creates the Windows or non-Windows executor, subscribes
 * to its status events and sets a pending summary. The job action StartInstall then checks
 * validation, builds deploy parameters from the request and looks up any installed product to pick
 * the install, upgrade, repair or downgrade wording. It then runs the deploy and maps exceptions
 * to Canceled or Failed before rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.PushInstall;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.PushInstall
{
    [BackgroundJobStaticInfo(BackgroundJobType.PushInstall, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class AgentPushInstallJob : ChildBackgroundJob, IAgentPushInstallJob
    {
        /// <summary>
        /// Summary text without any status message: status events append ": message" to it, and the
        /// finally block in StartInstall restores it.
        /// </summary>
        private string _baseSummary;
        /// <summary>
        /// Created in InitializeJobInternal and set to null in Dispose, so UpdateInstallStatus and
        /// StartInstall only work between those two calls.
        /// </summary>
        private IDeployExecutor _deployExecutor;

        public AgentPushInstallJob(AgentPushInstallJobRequest request) : base(request)
        {
        }

        public new AgentPushInstallJobRequest Request
        {
            get
            {
                return (AgentPushInstallJobRequest)base.Request;
            }
        }

        [ExternalDependency]
        public IPushInstallService PushInstallService { get; set; }

        [ExternalDependency]
        public IDeployExecutorFactory DeployExecutorFactory { get; set; }

        public string HostName
        {
            get
            {
                return Request.TargetMachine.HostName;
            }
        }

        protected override Action JobActionInternal
        {
            get
            {
                // The base job runs StartInstall as this job's work.
                return this.StartInstall;
            }
        }

        /// <summary>
        /// Forwards a status received from outside to the executor; before InitializeJobInternal or
        /// after Dispose the field is null and this throws NullReferenceException.
        /// </summary>
        public void UpdateInstallStatus(DeployStatus status)
        {
            _deployExecutor.UpdateStatus(status);
        }

        protected override void InitializeJobInternal()
        {
            // The factory gets only a Windows or non-Windows flag derived from the target's
            // operating system.
            _deployExecutor = DeployExecutorFactory.Create(Request.TargetMachine.OperatingSystem.IsWindows());
            // This subscription is what feeds Progress, Phase, Summary and the warning events
            // while the deploy runs.
            _deployExecutor.StatusUpdated += OnDeployExecutorStatusUpdated;
            // The first summary uses the Pending action because the real action depends on the
            // installed-version lookup done later in StartInstall.
            Summary = _baseSummary = SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.SingleDeployingToMachine, PushInstallLocalization.Pending, WhiteLabelingService.WhiteLabelingInfo.ShortProductName, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, Request.TargetMachine.HostName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_deployExecutor != null)
                {
                    _deployExecutor.Dispose();
                    _deployExecutor = null;
                }
            }

            base.Dispose(disposing);
        }

        private void StartInstall()
        {
            // Runs before Status becomes Executing, so a machine that failed validation goes
            // straight to Failed with the exception stored on its failure reason.
            ThrowIfValidationFailed();

            Status = JobStatus.Executing;

            try
            {
                // A cancellation requested before any remote work is caught by the
                // OperationCanceledException handler below and marks the job Canceled.
                CancellationToken.ThrowIfCancellationRequested();
                var deployParameters = new DeployParameters
                {
                    DeployAction = Request.TargetMachine.DeployAction,
                    Credentials = Request.TargetMachine.Credentials,
                    HostName = Request.TargetMachine.HostName,
                    DisplayName = Request.TargetMachine.DisplayName,
                    Port = Request.TargetMachine.Port,
                    ProtectionStorageConfiguration = Request.TargetMachine.ProtectionStorageConfiguration,
                    PauseConfiguration = Request.TargetMachine.PauseConfiguration,
                    InstallJobId = Id,
                    SshPort = Request.TargetMachine.SshPort,
                    CancellationToken = CancellationToken,
                    FillWithDefaultProtectionConfiguration = Request.TargetMachine.FillWithDefaultProtectionConfiguration,
                    IgnoreXPDriversReboot = Request.TargetMachine.IgnoreXPDriversReboot,
                    ResumeProtectionAfterUpgrade = Request.TargetMachine.ResumeProtectionAfterUpgrade,
                };

                if (Request.TargetMachine.ProtectionGroupConfigurations.Any())
                {
                    deployParameters.ProtectionGroupConfigurations.AddRange(Request.TargetMachine.ProtectionGroupConfigurations);
                }

                // Only the first installed product returned is used; with none, the version and
                // remove id stay unset and the wording becomes Installing.
                var installedAgentProduct = PushInstallService.GetInstalledProducts(Request.TargetMachine).FirstOrDefault();
                if (installedAgentProduct != null)
                {
                    deployParameters.InstalledProductVersion = installedAgentProduct.Version;
                    deployParameters.RemoveProductId = installedAgentProduct.IdentifyingNumber;
                }
                // The summary is recomputed with the real action before deploying, so that status
                // messages are appended to the right base text.
                Summary = _baseSummary = SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.SingleDeployingToMachine, GetAgentPushInstallJobAction(deployParameters.InstalledProductVersion), WhiteLabelingService.WhiteLabelingInfo.ShortProductName, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, Request.TargetMachine.HostName);
                _deployExecutor.Deploy(deployParameters);
                // Succeeded is set only if Deploy returns without throwing.
                Status = JobStatus.Succeeded;
            }
            catch (AggregateException aex)
            {
                // Flatten unwraps nested AggregateExceptions, so a cancellation buried inside them
                // still gives Canceled rather than Failed.
                var flattenedException = aex.Flatten();
                Status = flattenedException.InnerExceptions.Any(e => e is OperationCanceledException) ?
                    JobStatus.Canceled : JobStatus.Failed;
                FailureReasonException = aex;
                // Each handler records the exception as the failure reason and rethrows it, so the
                // caller also sees the failure.
                throw;
            }
            catch (OperationCanceledException oce)
            {
                Status = JobStatus.Canceled;
                FailureReasonException = oce;
                throw;
            }
            catch (Exception e)
            {
                Status = JobStatus.Failed;
                FailureReasonException = e;
                throw;
            }
            finally
            {
                EndTime = DateTime.UtcNow;
                // Drops any status message appended during the deploy, on success and failure
                // alike.
                Summary = _baseSummary;
            }
        }

        private void ThrowIfValidationFailed()
        {
            if (Request.TargetMachine.IsValidationFailed)
            {
                FailureReasonException = Request.TargetMachine.FailureReason.ServerException.Exception;
                Status = JobStatus.Failed;
                EndTime = DateTime.UtcNow;
                throw FailureReasonException;
            }
        }

        private void OnDeployExecutorStatusUpdated(object sender, DeployStatusEventArgs deployStatusEventArgs)
        {
            // Events without a status are ignored and leave Progress, Phase and Summary unchanged.
            if (deployStatusEventArgs == null || deployStatusEventArgs.DeployStatus == null)
            {
                return;
            }

            DeployStatus deployStatus = deployStatusEventArgs.DeployStatus;

            Progress = (ulong)deployStatus.Progress;
            Phase = deployStatus.Message;
            // For example, base text "B" and message "Copying" give "B: Copying"; each new message
            // replaces the previous suffix because it always starts from _baseSummary.
            Summary = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", _baseSummary, deployStatus.Message);

            if (deployStatusEventArgs.DeployStatus.MessageType == InstallMessageType.Warning)
            {
                NotifyPushInstallWarningMessageReceived(deployStatusEventArgs.DeployStatus.Message);
            }

            // A restart-required message raises the localized reboot warning only when the deploy
            // action lacks the UpgradeAndRebootCanBeDelayed flag; its raw text has already updated
            // Phase and Summary above.
            if (deployStatusEventArgs.DeployStatus.MessageType == InstallMessageType.RestartRequired
                && !Request.TargetMachine.DeployAction.HasFlag(DeployAction.UpgradeAndRebootCanBeDelayed))
            {
                NotifyPushInstallWarningMessageReceived(PushInstallLocalization.RebootRequired);
            }
        }

        private void NotifyPushInstallWarningMessageReceived(string message)
        {
            var eventDetailsInfo = new PushInstallWarningMessageReceivedEventDetailsInfo(
                 Request.TargetMachine.HostName,
                 message);

            EventGenerator.GenerateEvent<PushInstallWarningMessageReceivedEvent, PushInstallWarningMessageReceivedEventDetailsInfo>(
                eventDetailsInfo);
        }

        /// <summary>
        /// Compares the installed version with the latest version available for the target OS and
        /// returns the localized wording: Installing, Downgrading, Repairing or Upgrading.
        /// </summary>
        private string GetAgentPushInstallJobAction(Version installedProductVersion)
        {
            var availableVersion = PushInstallService.DetermineLatestAvailableVersion(
                Request.TargetMachine.OperatingSystem);
            string installAction = SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.Installing);

            // A missing installed version, or one with a major version below 5, is reported as
            // Installing whatever version is available.
            if ((installedProductVersion == null) || (installedProductVersion.Major < 5))
            {
                return installAction;
            }

            if (availableVersion.Major == installedProductVersion.Major)
            {
                if (installedProductVersion.Revision == -1 && installedProductVersion.Build != -1 && availableVersion.Revision != -1)
                {
                    availableVersion = new Version(availableVersion.Major, availableVersion.Minor, availableVersion.Build); // This normalization is required to compare one field versions with in the same major version.
                }
            }

            // System.Version compares Major, Minor, Build and Revision in order, and an undefined
            // component (-1) sorts below any defined one.
            if (availableVersion < installedProductVersion) // check for major version when product will change major version
            {
                return SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.Downgrading);
            }

            if (availableVersion == installedProductVersion)
            {
                return SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.Repairing);
            }

            if (availableVersion > installedProductVersion) // check for major version when product will change major version
            {
                return SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.Upgrading);
            }

            return installAction;
        }
    }
}
