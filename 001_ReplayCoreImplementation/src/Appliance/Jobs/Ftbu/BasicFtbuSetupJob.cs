/*
 * Runs first-time appliance setup as a composite background job: a fixed series of configuration
 * steps runs in enum order, and each step can be skipped based on the request.
 * InitializeJobInternal builds the step list. DoFtbuSetupInternal clears any stored setup request,
 * runs every step through SafeExecuteJobStep, which records failures instead of stopping, and then
 * throws all collected failures together. The storage step builds child volume-creation jobs from
 * a provisioning plan and runs them one at a time. The host name and domain step can mark a reboot
 * as needed; JobTaskContinuation then writes the start URL, any pending request and the job status
 * to the configuration, waits, and reboots.
 */
namespace Replay.Core.Implementation.Appliance.Jobs.Ftbu
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Contracts.Appliance;
    using Contracts.Appliance.Ftbu;
    using Contracts.Appliance.VirtualDiskContent;
    using Contracts.BackgroundJobs;
    using Contracts.Emails;
    using Contracts.Events;
    using Contracts.Events.Configuration;
    using Contracts.Events.Configuration.AlertsNotificators.Email;
    using Contracts.Snmp;
    using Contracts.Utilities;
    using Core.Contracts.Appliance.Jobs;
    using Core.Implementation.Appliance.Ftbu;
    using Replay.Localization.Base.Contracts;
    using ServiceHost.Contracts.Services;

    using Common.Contracts.Appliance;
    using Common.Contracts.Appliance.Provisioning;
    using Common.Contracts.Exceptions;
    using Common.Contracts.OperatingSystem;
    using Common.Contracts.OperatingSystem.WindowsBackupScheduling;
    using Common.Contracts.Storage;

    /// <summary>
    ///     Defines method to set up Replay Ftbu environment
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Due to overall design")]
    [Core.Implementation.BackgroundJobs.BackgroundJobStaticInfo(BackgroundJobType.FtbuSetup,
        IsCancelable = false, JobKind = BackgroundJobKind.Composite, JobProgressUnitName = "none")]
    public class BasicFtbuSetupJob : Core.Implementation.BackgroundJobs.ParentBackgroundJob
    {
        // Private constants...

        /// <summary>
        ///     Delay on the ftbu setup job before reboot. Just to ensure that corresponding
        ///     responses returned to that request.
        /// </summary>
        private const Int32 PreRebootDelay = 30000;

        // Private Enums...
        private enum BasicFtbuSetupJobStep
        {
            /// <summary>
            /// Steps run in the numeric order of these values, because DoFtbuSetupInternal sorts by
            /// Step rather than by the order the items were added; PersistFtbuMode is 1 and each
            /// later member is one higher, up to 12, so reordering members reorders execution.
            /// </summary>
            PersistFtbuMode = 1,
            StoragePorivisioning,
            HostNameAndDomain,
            SystemSnmp,
            SoftwareSnmp,
            SmtpSettings,
            RemoteAccess,
            WindowsFirewall,
            InternetExplorerEnhancement,
            ProxyServerSettings,
            WindowsBackupConfiguration,
            RemoveRecoveryPartitionPaths,
        }

        // Private fields..
        private readonly IList<BasicFtbuSetupJobStepItem> _jobItems = new List<BasicFtbuSetupJobStepItem>();

        /// <summary>
        ///     Flag that indicates if system reboot needed before the final configuration configure
        /// </summary>
        private Boolean _rebootRequired;

        /// <summary>
        /// Set only when the host name changes and a domain name is also given; it carries the
        /// domain name and credentials with provisioning skipped, and JobTaskContinuation stores it
        /// in the configuration before rebooting.
        /// </summary>
        private BasicFtbuSetupRequest _afterRebootRequest = null;
        /// <summary>
        /// Holds every failure from steps and child jobs, nested by CollectException; null means
        /// nothing has failed so far.
        /// </summary>
        private AggregateException _jobAggregateException = null;

        // Constructor...

        /// <summary>
        ///     Initializes a new instance of the FtbuSetupJob class
        /// </summary>
        /// <param name="request">
        ///     Request with all the options of appliance that should be set up
        /// </param>
        public BasicFtbuSetupJob(BasicFtbuSetupRequest request)
            : base(request)
        {
        }

        // Properties...
        
        /// <summary>
        ///     Gets the request with all the options of appliance that should be set up
        /// </summary>
        public new BasicFtbuSetupRequest Request => (BasicFtbuSetupRequest)base.Request;

        /// <summary>
        /// Gets or sets the CreateApplianceVolumeJobRequestFactory.
        /// </summary>
        [ExternalDependency]
        public ICreateApplianceVolumeJobRequestFactory CreateApplianceVolumeJobRequestFactory { get; set; }

        /// <summary>
        /// Gets or sets the backgroundJobInstanceBuilder.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Gets or sets the IApplianceVirtualDiskService.
        /// </summary>
        [ExternalDependency]
        public IApplianceVirtualDiskService ApplianceVirtualDiskService { get; set; }

        /// <summary>
        /// Gets or sets the operatingSystemService.
        /// </summary>
        [ExternalDependency]
        public IOperatingSystemService OperatingSystemService { get; set; }

        /// <summary>
        ///     Gets or sets the SnmpService.
        /// </summary>
        [ExternalDependency]
        public ISnmpService SnmpService { get; set; }

        /// <summary>
        /// Gets or sets the EventsService.
        /// </summary>
        [ExternalDependency]
        public IEventsService EventsService { get; set; }

        /// <summary>
        /// Gets or sets the EmailService.
        /// </summary>
        [ExternalDependency]
        public IEmailsService EmailService { get; set; }

        /// <summary>
        /// Gets or sets the FtbuApplianceService.
        /// </summary>
        [ExternalDependency]
        public IFtbuApplianceService FtbuApplianceService { get; set; }

        /// <summary>
        /// Gets or sets the WindowsBackupTaskSchedulerService.
        /// </summary>
        [ExternalDependency]
        public IWindowsBackupTaskSchedulerService WindowsBackupTaskSchedulerService { get; set; }

        /// <summary>
        /// Gets ot sets the Provisioning planner.
        /// </summary>
        [ExternalDependency]
        public IProvisioningPlanner ProvisioningPlanner { get; set; }

        /// <summary>
        /// Gets or sets a <see cref="IRasrContentHelper"/>
        /// </summary>
        [ExternalDependency]
        public IRasrContentHelper RasrContentHelper { get; set; }

        // Protected properties...
        protected override System.Action JobActionInternal => DoFtbuSetupInternal;

        /// <summary>
        ///     Inits the job before starting the job
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // Translate summary to different languages
            Summary = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.SettingUpDlAppliance);

            // The partition is looked up once here, and the skip predicate for the last step
            // captures it; the step itself looks the partition up again when it runs.
            var recoveryPartition = RasrContentHelper.FindRecoveryPartition();

            // Uses the two-argument constructor, whose skip predicate always returns false, so
            // this step is never skipped.
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.PersistFtbuMode, PersistFtbuMode));

            // Skip predicates are lambdas evaluated when SafeExecuteJobStep reaches the step, not
            // now, so they read Request as it is at execution time.
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.StoragePorivisioning, ProvisionApplianceStorage, () => Request.SkipProvisioning));
            // Skipped only when both values are empty; if either is present,
            // ApplyHostNameAndJoinDomain decides between renaming and joining the domain.
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.HostNameAndDomain, ApplyHostNameAndJoinDomain, () => string.IsNullOrEmpty(Request.HostName) && string.IsNullOrEmpty(Request.DomainName)));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.SystemSnmp, ConfigureSystemSnmp, () => Request.SystemSnmpAgentConfiguration == null));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.SoftwareSnmp, ConfigureSoftwareSnmp, () => Request.SoftwareSnmpAgentConfiguration == null));
            // Needs both SMTP settings and a recipient address, because ConfigureSmtpSettings uses
            // the address as the only notification recipient.
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.SmtpSettings, ConfigureSmtpSettings, () => Request.SmtpSettings == null || Request.EmailAddress==null));

            // These three steps have no skip predicate; each method checks its own nullable state
            // value and does nothing when it is null.
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.RemoteAccess, SetRemoteAccessState));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.WindowsFirewall, SetWindowsFirewallState));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.InternetExplorerEnhancement, SetInternetExplorerState));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.ProxyServerSettings, SetProxySettings, () => Request.ProxyServerSettings == null));
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.WindowsBackupConfiguration, SetWindowsBackup, () => Request.WindowsBackupConfiguration == null));

            // Skip if there is no recovery partition or does not have access paths
            _jobItems.Add(new BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep.RemoveRecoveryPartitionPaths, RemoveAllAccessPathsForRecoveryPartition, () => recoveryPartition == null || recoveryPartition.AccessPaths.Count() < 2));
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "It's ok")]
        protected override void JobTaskContinuation(Task antecedent)
        {
            // The base continuation runs first; Summary is then cleared because the setup text no
            // longer applies.
            base.JobTaskContinuation(antecedent);
            Summary = String.Empty;

            // This configuration object is modified below and always written back at the end,
            // whether or not a reboot follows.
            var ftbuConfiguration = FtbuApplianceService.ReadConfiguration();

            // The start URL is replaced only when the request supplies one and the stored value is
            // not the literal restore-mode marker, so that marker survives this continuation.
            if (!string.Equals(ftbuConfiguration.StartUrl, "FtbuConfiguredInRestoreMode") && !string.IsNullOrEmpty(Request.AfterRebootOpenUrl))
            {
                Uri uri;
                // An absolute URL is used as given; any other string is treated as relative and
                // resolved against FtbuBaseServiceAddress.
                if (!Uri.TryCreate(Request.AfterRebootOpenUrl, UriKind.Absolute, out uri))
                {
                    uri = new Uri(FtbuApplianceService.FtbuBaseServiceAddress, Request.AfterRebootOpenUrl);
                }

                var uriBuilder = new UriBuilder(uri);

                // Use the most consistent host
                if (!string.IsNullOrEmpty(uriBuilder.Host))
                {
                    // Any non-empty host is replaced with localhost, while the scheme, port, path
                    // and query kept by UriBuilder stay unchanged.
                    uriBuilder.Host = "localhost";
                }

                // Apply this URL after system reboot
                ftbuConfiguration.StartUrl = uriBuilder.ToString();
            }

            // Reboot path: writes the pending request and job status, raises IsHostRebootRequired,
            // blocks this thread, then reboots.
            if (_rebootRequired)
            {
                if (_afterRebootRequest != null)
                {
                    // Only the deferred domain-join request is stored; otherwise the request field
                    // keeps the null written by RemoveSetupConfigurationIfExists at the start of
                    // the run.
                    ftbuConfiguration.BasicFtbuSetupRequest = _afterRebootRequest;
                }

                // Records Status as it stands after the base continuation, so the outcome of the
                // setup is persisted across the reboot.
                ftbuConfiguration.SetupJobStatus = Status;

                // Written here, before the sleep and the Reboot call, so the pending request and
                // status are saved before the reboot starts.
                FtbuApplianceService.WriteConfiguration(ftbuConfiguration);
                Logger.Debug("Was set the flag Reboot Required in TRUE. Delay in {0} ticks", PreRebootDelay);
                FtbuApplianceService.IsHostRebootRequired = true;

                // Blocks for PreRebootDelay, 30000 milliseconds or 30 seconds, before the reboot
                // is requested.
                System.Threading.Thread.Sleep(PreRebootDelay);
                Logger.Debug("Reboot is required to complete system setup. Rebooting...");
				OperatingSystemService.Reboot();
			}

            // Merely updating ftbu start url, which will get applied
            // after system reboot - required after setting host name      
            FtbuApplianceService.WriteConfiguration(ftbuConfiguration);
        }

        // Private Methods...
        private void DoFtbuSetupInternal()
        {
            // Any setup request stored by an earlier run is cleared before the steps start, so
            // only a new deferred request written in JobTaskContinuation can put one back.
            RemoveSetupConfigurationIfExists();

            // OrderBy sorts by the enum's numeric value, so execution order follows
            // BasicFtbuSetupJobStep, not insertion order.
            foreach (var item in _jobItems.OrderBy(i => i.Step))
            {
                SafeExecuteJobStep(item.Step, item.Action, item.Skip);
            }

            // Check for occurred errors
            if (_jobAggregateException != null)
            {
                // Flatten unwraps the nesting built by CollectException into one level; with
                // failures A, B and C the thrown exception lists A, B and C as its direct inner
                // exceptions.
                throw _jobAggregateException.Flatten();
            }
        }

        /// <summary>
        /// Runs on every execution and always writes the configuration, even when no stored request
        /// was present.
        /// </summary>
        private void RemoveSetupConfigurationIfExists()
        {
            Logger.Debug("Removing the setup configuration of the FTBU Setup job");

            var configuration = FtbuApplianceService.ReadConfiguration();
            configuration.BasicFtbuSetupRequest = null;
            FtbuApplianceService.WriteConfiguration(configuration);

            Logger.Debug("Setup configuration removed successfully");
        }

        /// <summary>
        /// Child job failures are collected rather than thrown, so the Summary reset below still
        /// runs after a failed child job.
        /// </summary>
        private void ProvisionApplianceStorage()
        {
            // Create child jobs
            CreateChildJobs();

            // Execute created child jobs
            ExecuteChildJobs();

            // Restore Summary value
            Summary = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.SettingUpDlAppliance);
        }

        private void ApplyHostNameAndJoinDomain()
        {
            // A host name change takes precedence over a domain join; the two are never done in
            // the same run.
            var oldHostname = OperatingSystemService.GetHostName();
            // The comparison ignores case, so HOST1 against host1 counts as unchanged, and an
            // empty requested name falls through to the domain-join branch.
            if (!String.Equals(Request.HostName, oldHostname, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(Request.HostName))
            {
                Logger.Debug("Changing host name from {0} to {1}", oldHostname, Request.HostName);
                OperatingSystemService.SetHostName(Request.HostName, true);
                // A rename always needs a reboot; JobTaskContinuation acts on this flag.
                _rebootRequired = true;

                // Plan a request to join domain, when host name is already changed and being rebooted
                if (!String.IsNullOrEmpty(Request.DomainName))
                {
                    // The domain join is not performed now; the request built here holds the join
                    // details and is saved by JobTaskContinuation before the reboot.
                    _afterRebootRequest = new BasicFtbuSetupRequest
                    {
                        DomainName = Request.DomainName,
                        DomainAdminCredentials = Request.DomainAdminCredentials,
                        SkipProvisioning = true
                    };
                }
            }
            else if (!String.IsNullOrEmpty(Request.DomainName))
            {
                Logger.Debug("Joining domain {0}", Request.DomainName);
                // Joins immediately because the name is unchanged; any exception, including one
                // from reading the credentials, is collected by SafeExecuteJobStep.
                OperatingSystemService.JoinDomain(
                    Request.DomainName,
                    Request.DomainAdminCredentials.UserName,
                    Request.DomainAdminCredentials.Password);

                // Joining a domain also sets the reboot flag, but no after-reboot request is
                // created on this path.
                _rebootRequired = true;
            }
        }

        private void ConfigureSystemSnmp()
        {
            // Passes the request's configuration through unchanged; the skip predicate has already
            // ensured it is not null.
            OperatingSystemService.ConfigureSystemSnmp(Request.SystemSnmpAgentConfiguration);
        }

        /// <summary>
        /// The SNMP service is cast to its configurable interface; an invalid cast would throw and
        /// be collected like any other step failure.
        /// </summary>
        private void ConfigureSoftwareSnmp()
        {
            ((IConfigurableService<SnmpConfiguration>)SnmpService).WriteConfiguration(Request.SoftwareSnmpAgentConfiguration);
        }

        /// <summary>
        /// Writes SMTP server settings first, then reads the events configuration, changes it and
        /// writes it back as a whole.
        /// </summary>
        private void ConfigureSmtpSettings()
        {
            EmailService.WriteSmtpServerSettings(Request.SmtpSettings);

            var emailSettings = ((IConfigurableService<EventsConfiguration>)EventsService).ReadConfiguration();

            // Both the global email switch and the default notification group's email setting are
            // turned on; the code sets both flags every time.
            emailSettings.CoreAlertsSettings.EmailSettings.EnableEmailNotifications = true;
            emailSettings.CoreAlertsSettings.CoreAlertingPolicy.DefaultNotificationGroup.EmailNotificationSettings.Enabled = true;

            // Replaces the default group's recipient list with a new collection holding only the
            // requested address, so previous recipients are dropped.
            emailSettings.CoreAlertsSettings.CoreAlertingPolicy.DefaultNotificationGroup.EmailNotificationSettings.To = new EmailAddressesCollection { Request.EmailAddress };

            ((IConfigurableService<EventsConfiguration>)EventsService).WriteConfiguration(emailSettings);
        }

        private void SetRemoteAccessState()
        {
            if (Request.RemoteAccessState != null)
            {
                OperatingSystemService.SetRemoteAccessState(Request.RemoteAccessState.Value);
            }
        }

        private void SetWindowsFirewallState()
        {
            if (Request.WindowsFirewallState != null)
            {
                // Both assignments happen under the disposable lock from
                // LockForChangingFirewallSettings, which is released at the end of the using block
                // even if the call throws.
                using (OperatingSystemService.LockForChangingFirewallSettings())
                {
                    // The final state is recorded before the firewall state is applied, inside the
                    // same lock.
                    OperatingSystemService.FinalWindowsFirewallState = Request.WindowsFirewallState.Value;
                    OperatingSystemService.SetWindowsFirewallState(Request.WindowsFirewallState.Value);
                }
            }
        }

        private void SetInternetExplorerState()
        {
            if (Request.InternetExplorerEnhancementState != null)
            {
                OperatingSystemService.SetInternetExplorerEnhancementState(
                    Request.InternetExplorerEnhancementState.Value);
            }
        }

        private void SetProxySettings()
        {
            OperatingSystemService.SetProxyServer(Request.ProxyServerSettings);
        }

        private void SetWindowsBackup()
        {
            // SingleOrDefault returns null when there is no FileShare volume and throws when there
            // is more than one; that exception is collected by SafeExecuteJobStep.
            var windowsBackupVolume = GetWindowsBackupVolume();
            if (windowsBackupVolume == null)
            {
                Logger.Debug("Windows backup volume does not exist. Skip setting Windows backup.");
                return;
            }

            // For the default configuration the request object is changed in place, setting its
            // time to 00:01 local today, converted to UTC.
            if (Request.WindowsBackupConfiguration.IsDefaultConfiguration)
            {
                // Schedule backup job at one minute past midnight of the current day
                var now = DateTime.Now;
                // At UTC+2, 00:01 local on the current day becomes 22:01 UTC on the previous day
                // once ToUniversalTime runs.
                var dateTimeOnDayStart = new DateTime(
                    now.Year,
                    now.Month,
                    now.Day,
                    0,
                    1,
                    0,
                    DateTimeKind.Local);

                Request.WindowsBackupConfiguration.BackupDateTimeUtc = dateTimeOnDayStart.ToUniversalTime();
            }

            // Runs for default and custom configurations alike; only the default one has its time
            // rewritten first.
            WindowsBackupTaskSchedulerService.CreateBackupTask(Request.WindowsBackupConfiguration);
        }

        /// <summary>
        /// Writes only when the stored mode is Undefined, so a mode already persisted by an earlier
        /// run is kept.
        /// </summary>
        private void PersistFtbuMode()
        {
            var ftbuConfig = FtbuApplianceService.ReadConfiguration();
            if (ftbuConfig.FtbuMode == FtbuMode.Undefined)
            {
                ftbuConfig.FtbuMode = FtbuApplianceService.GetFtbuExecutionModeDetails().FtbuMode;
                FtbuApplianceService.WriteConfiguration(ftbuConfig);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception is being re-thrown later")]
        private void SafeExecuteJobStep(BasicFtbuSetupJobStep step, System.Action action, System.Func<bool> skip)
        {
            // The try block also covers the skip predicate, so an exception thrown while deciding
            // to skip is collected like a step failure.
            try
            {
                Logger.Debug("Running {0} step...", step);

                // Skip if requested
                if (skip())
                {
                    Logger.Debug("Step {0} was not requested by the user. Skipping...", step);
                    return;
                }

                // Execute action
                action();

                Logger.Debug("Step {0} completed successfully", step);
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Step {0} failed due to an error", step);
                // The exception is recorded and the method returns normally, so the loop in
                // DoFtbuSetupInternal continues with the next step.
                CollectException(exception);
            }
        }

        /// <summary>
        ///     Creates child jobs
        /// </summary>
        private void CreateChildJobs()
        {
            // Stays null when neither appliance flag is set, and that null is passed to the
            // planner; if both flags are set, the virtual parameters replace the physical ones.
            ProvisioningPlanParametersBase provisioningParameters = null;
            if (ApplianceModelConfiguration.IsPhysicalAppliance)
            {
                // Only the physical parameters ask for a Windows backup virtual disk.
                provisioningParameters = new Physical.Ftbu.PhysicalApplianceProvisioningPlanParameters
                {
                    CreateWinBackupVirtualDisk = true,
                    RepositoryRequest = Request.RepositoryRequest,
                    VirtualStandbyDesiredDiskSize = Request.VirtualStandbyDiskSize,
                    EnableExceptions = false
                };
            }

            if (ApplianceModelConfiguration.IsVirtualAppliance)
            {
                provisioningParameters = new Virtual.Ftbu.VirtualApplianceProvisioningPlanParameters
                {
                    RepositoryRequest = Request.RepositoryRequest,
                    VirtualStandbyDesiredDiskSize = Request.VirtualStandbyDiskSize,
                    EnableExceptions = false
                };
            }

            // The plan decides which volumes to create; one child job is created for each entry in
            // VirtualDisksToBeCreated.
            var plan = ProvisioningPlanner.GenerateProvisioningPlan(provisioningParameters);

            foreach (var pair in plan.VirtualDisksToBeCreated)
            {
                // The key, this job as parent, the value and the repository request go to the
                // factory; each job is added before any child job runs.
                var jobRequest = CreateApplianceVolumeJobRequestFactory.GetCreateApplianceVolumeJobRequest(pair.Key, this, pair.Value, Request.RepositoryRequest);
                var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(jobRequest);
                AddChildJob(childJob);
            }
        }

        /// <summary>
        ///     Executes child jobs
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is being re-thrown later")]
        private void ExecuteChildJobs()
        {
            // Child jobs run one after another: each is started and waited on before the next, and
            // a failure is collected without stopping the rest.
            foreach (var childJob in ChildJobs)
            {
                try
                {
                    // Update status
                    Phase = childJob.Summary;

                    // Start execution of child job
                    childJob.StartJob();

                    // Waits until child job has completed
                    ((IProlongedAction)childJob).Wait();
                }
                catch (Exception exception)
                {
                    // Log the error
                    Logger.ErrorException(exception, "Child job {0} failed due to an error", childJob.Summary);
                    CollectException(exception);
                }
            }
        }

        /// <summary>
        /// Returns the single FileShare provisioning volume, or null when none exists.
        /// </summary>
        private ProvisioningVolumeBase GetWindowsBackupVolume()
        {
            return
                ApplianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.FileShare)
                    .SingleOrDefault();
        }

        /// <summary>
        /// Builds a nested aggregate: A gives Agg(A), then B gives Agg(Agg(A), B), then C gives
        /// Agg(Agg(Agg(A), B), C); DoFtbuSetupInternal flattens this before throwing.
        /// </summary>
        private void CollectException(Exception ex)
        {
            if (_jobAggregateException == null)
            {
                _jobAggregateException = new AggregateException(new[] { ex });
                return;
            }

            _jobAggregateException = new AggregateException(new[] { _jobAggregateException, ex });
        }

        /// <summary>
        /// Removes all of the access paths (except the physical address)
        /// of the recovery partition
        /// </summary>
        private void RemoveAllAccessPathsForRecoveryPartition()
        {
            Logger.Debug("Removing all access paths for the Recovery partition");

            // Looked up again at run time rather than reusing the partition found during
            // initialization.
            var recoveryPartition = RasrContentHelper.FindRecoveryPartition();
            if (recoveryPartition == null)
            {
                Logger.Debug("The Recovery partition not found");
                return;
            }

            // Remove again all of the access paths except the physical one
            var accessPathsToBeRemoved = recoveryPartition.AccessPaths.Where(
                x => !x.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase));

            // Paths beginning with two backslashes are kept; every other path, for example a drive
            // letter, is removed.
            foreach (var accessPath in accessPathsToBeRemoved)
            {
                try
                {
                    Logger.Trace(
                        "Removing the '{0}' access path for the Recovery partition {1} located on the disk {2}",
                        accessPath,
                        recoveryPartition.PartitionNumber,
                        recoveryPartition.Disk.DiskNumber);

                    recoveryPartition.RemoveAccessPath(accessPath);
                }
                catch (MsftException exc)
                {
                    Logger.WarnException(
                        exc,
                        "Unable to remove the access path '{0}' for the partition {1} on the disk {2}",
                        accessPath,
                        recoveryPartition.PartitionNumber,
                        recoveryPartition.Disk.DiskNumber);
                }
            }
        }

        /// <summary>
        /// Pairs a step with its action and a skip predicate; the values are set only in the
        /// constructors.
        /// </summary>
        private sealed class BasicFtbuSetupJobStepItem
        {
            public BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep step, System.Action action, Func<bool> skip)
            {
                Step = step;
                Action = action;
                Skip = skip;
            }

            /// <summary>
            /// Default used for steps with no request-based condition: the predicate always returns
            /// false.
            /// </summary>
            public BasicFtbuSetupJobStepItem(BasicFtbuSetupJobStep step, System.Action action) : this(step, action, () => false)
            {
            }

            public BasicFtbuSetupJobStep Step { get; private set; }

            public System.Action Action { get; private set; }

            public Func<bool> Skip { get; private set; }
        }
    }
}
