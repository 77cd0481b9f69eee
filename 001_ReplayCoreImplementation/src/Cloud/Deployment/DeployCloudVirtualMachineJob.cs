/*
 * Deploys a virtual machine into a cloud account through a deployment engine that an injected
 * factory builds from the request's configuration. InitializeJobInternal loads the cloud account
 * and sets the job summary, and both ReportingComponent and Deploy read that account, so they
 * depend on it having run first. Deploy runs Prepare, a cancellation check, StartDeploy and
 * EndDeploy in that order. Any failure, cancellation included, passes through OnDeployException,
 * which reverts the work only if no virtual machine exists yet and rethrows a wrapped exception.
 * Whatever the outcome, requests whose origin is Self then try to remove the source container
 * disks.
 */
using System;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Cloud.Deployment
{
    [BackgroundJobStaticInfo(BackgroundJobType.DeployCloudVirtualMachine, IsCancelable = true, JobKind = BackgroundJobKind.NonComplex, JobProgressUnitName = "none")]
    public sealed class DeployCloudVirtualMachineJob : BackgroundJob, IDeployCloudVirtualMachineJob
    {
        /// <summary>
        /// Set only in InitializeJobInternal and null until then; ReportingComponent and Deploy
        /// dereference it.
        /// </summary>
        private CloudAccount _cloudAccount;

        public DeployCloudVirtualMachineJob(DeployCloudVirtualMachineJobRequest request)
            : base(request, null)
        {            
        }

        /// <summary>
        /// Hides the base property with a typed view; the cast throws InvalidCastException if the
        /// base request is of another type.
        /// </summary>
        public new DeployCloudVirtualMachineJobRequest Request
        {
            get { return (DeployCloudVirtualMachineJobRequest) base.Request; }
        }

        [ExternalDependency]
        public ICloudVirtualMachineDeploymentEngineFactory DeploymentEngineFactory { get; set; }

        [ExternalDependency]
        public ICloudService CloudService { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            // Builds a new component on every access and passes it the account's cloud type as
            // localized text, which ends up in the event details.
            get { return ReportingComponentsFactory.CreateDeployCloudVirtualMachineJobReportingComponent(this, _cloudAccount.CloudType.ToLocalizedString()); }
        }

        protected override Action JobActionInternal
        {
            get { return Deploy; }
        }

        protected override void InitializeJobInternal()
        {
            // The cast assumes an Azure configuration, so any other configuration type throws
            // InvalidCastException before the account is looked up.
            var azureConfiguration = (WindowsAzureVirtualMachineDeploymentConfiguration) Request.Configuration;
            _cloudAccount = CloudService.GetCloudAccount(azureConfiguration.CloudAccountId, false);

            Summary = SafeFormatter.Format(
                    CoreCloudLocalization.Culture,
                    CoreCloudLocalization.DeployCloudVirtualMachineJobSummary,
                    Request.Configuration.VirtualMachineName,
                    _cloudAccount.CloudType.ToLocalizedString());
        }

        private void Deploy()
        {
            _logger.Debug("Creating the deployment engine for {0} Cloud", _cloudAccount.CloudType);
            // The engine receives the job's cancellation token, so it can also observe
            // cancellation during its own steps.
            var deploymentEngine = DeploymentEngineFactory.Create(Request.Configuration, CancellationToken);
            try
            {
                try
                {
                    _logger.Debug("Preparing the environment");
                    deploymentEngine.Prepare();
                    // Stops a cancel that was requested during Prepare before StartDeploy begins;
                    // the OperationCanceledException it raises goes to the first catch.
                    CancellationToken.ThrowIfCancellationRequested();

                    _logger.Debug("Performing deployment of the virtual machine");
                    deploymentEngine.StartDeploy();
                    deploymentEngine.EndDeploy();
                }
                catch (OperationCanceledException exception)
                {
                    // Cancellation gets the same cleanup and wrapping as a failure, only logged as
                    // a warning, so Deploy throws in both cases.
                    _logger.WarnException(exception, "The deployment has been canceled. A clean up will be performed now");
                    throw OnDeployException(exception, deploymentEngine);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "The deployment has failed. A clean up will be performed now");
                    throw OnDeployException(exception, deploymentEngine);
                }
            }
            finally
            {
                // Runs after OnDeployException has already reverted, and also on success, so the
                // source disks are removed for self-originated requests either way.
                if (Request.Origin == RequestOrigin.Self)
                {
                    TryRemoveSourceContainerDisks(deploymentEngine);
                }
            }


            // Reached only when every deployment step returned without an exception.
            _logger.Debug("Deployment of virtual machine '{0}' has been completed successfully", Request.Configuration.VirtualMachineName);
        }

        private static CloudVirtualMachineDeploymentException OnDeployException(Exception exception, ICloudVirtualMachineDeploymentEngine deploymentEngine)
        {
            // A created machine is left in place and the message says so; only when none exists
            // does Revert undo the partial work. If Revert throws, that exception propagates in
            // place of the wrapped one.
            bool createdVirtualMachine = deploymentEngine.IsVirtualMachineCreated;
            if (!createdVirtualMachine)
            {
                deploymentEngine.Revert();
            }

            return new CloudVirtualMachineDeploymentException(
                createdVirtualMachine
                    ? CoreCloudLocalization.AzureDeploymentFailedWithCreatedVm
                    : CoreCloudLocalization.AzureDeploymentFailed, exception);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private static void TryRemoveSourceContainerDisks(ICloudVirtualMachineDeploymentEngine deploymentEngine)
        {
            try
            {
                _logger.Debug("Performing the removal of the exported container disks.");
                // Failures are logged and swallowed so that this cleanup, which runs in a finally
                // block, neither replaces the deployment's exception nor fails a successful
                // deployment.
                deploymentEngine.RemoveSourceContainerDisks();
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "The removal of the exported container disks has failed.");
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
