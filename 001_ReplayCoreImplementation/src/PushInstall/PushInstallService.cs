/*
 * Installs agents on remote Windows and Linux machines and answers questions about them.
 * DeployAgents checks each requested machine: it rejects hosts already in a running push job,
 * detects the OS through GetOSData, looks up IDs of agents that are already known, and queues one
 * background job. GetUpgradePreconditions combines four inputs to decide whether an upgrade, an
 * uninstall or neither applies: the installed-product inventory (WMI registry on Windows, package
 * manager over SSH on Linux), the OS data, the installer's own version and a version read from a
 * remote manifest. OS data and inventory are kept in the process-wide MemoryCache.Default under
 * per-machine keys, and SSH connections come from the RemoteLinuxMachine cache; Dispose clears
 * both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Ssh;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.SSHClient;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

using OperationFailedException = Replay.Common.Contracts.OperationFailedException;

namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    ///     Service, dedicated for pushing agents. Contains all needed methods.
    /// </summary>
#pragma warning disable 1591
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I can't.")]
    public class PushInstallService : ConfigurableService<PushInstallServiceConfiguration>, IPushInstallService
    {
        /// <summary>
        /// Section name handed to the ConfigurableService base, which reads and writes this
        /// service's PushInstallServiceConfiguration under it.
        /// </summary>
        private const string ServiceConfigurationName = "PushInstall";
        /// <summary>
        /// Pause between service-state polls in StartAgentService. Against the ten-minute
        /// WaitTimeout this allows roughly sixty polls.
        /// </summary>
        private const int RetryTimeoutInMiliseconds = 10000;

        /// <summary>
        /// Registry product identifiers queried in GetInstalledProducts on Windows. The Flr, Mono
        /// and VirtualDisk ones also force removal in IsRemoveAgentProductRequired whatever the
        /// versions are.
        /// </summary>
        private const string AgentDefaultFeaturesId = "82556F7B-51A3-45D8-8B9D-7C85B2B7B8C4";
        private const string RccDefaultFeaturesId = "7A43B7BA-AAFC-4F9D-A205-1E59994695EB";
        private const string FlrDefaultFeaturesId = "22E7F8B3-C9F5-4841-881A-0658B2655D2F";
        private const string MonoDefaultFeaturesId = "040459BF-F4DF-4C23-82D1-A5C9CEEABBFC";
        private const string VirtualDiskDefaultFeaturesId = "81C58B19-13FC-428A-B2AD-81F564BF54C2";

        /// <summary>
        /// System.Version reports -1 for an omitted component; for example, new Version(6, 2,
        /// 480).Revision is -1. Both version-normalisation blocks below test for this value.
        /// </summary>
        private const int UnspecifiedRevision = -1;
        private const int UnspecifiedBuild = -1;
        /// <summary>
        /// WMI result code that StartAgentService treats as success and returns on without logging.
        /// </summary>
        private const uint ServiceAlreadyRunningResultCode = 10;

        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// An installed agent below this version on an unsupported OS makes GetUpgradePreconditions
        /// throw instead of returning preconditions.
        /// </summary>
        private static readonly Version OldestSupportedAgentVersion = new Version(5, 4, 3, 0);

        /// <summary>
        /// Overall limit on how long StartAgentService keeps polling for the Running state.
        /// </summary>
        private static readonly TimeSpan WaitTimeout = new TimeSpan(0, 10, 0);

        /// <summary>
        /// Collaborators injected through the constructor and never reassigned afterwards.
        /// </summary>
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IAgentsValidationHelper _agentsValidationHelper;
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        ///     Initializes a new instance of the PushInstallService class.
        /// </summary>
        /// <param name="configurationService">Config service.</param>
        /// <param name="coreSettingsService">Core service config.</param>
        /// <param name="backgroundJobService">The activity service.</param>
        /// <param name="backgroundJobsProvider">The background jobs provider.</param>
        /// <param name="wmiWrapperFactory">The wmi wrapper.</param>
        /// <param name="agentsValidationHelper">Agent validation helper</param>
        /// <param name="agentClientFactory">Agent client factory</param>
        /// <param name="agentsProvider">Agents provider</param>
        /// <param name="whiteLabelingService">White labeling service</param>
        public PushInstallService(
            IConfigurationService configurationService,
            ICoreSettingsService coreSettingsService,
            IBackgroundJobService backgroundJobService,
            IBackgroundJobsProvider backgroundJobsProvider,
            IWmiWrapperFactory wmiWrapperFactory,
            IAgentsValidationHelper agentsValidationHelper,
            IAgentClientFactory agentClientFactory,
            IAgentsProvider agentsProvider,
            IWhiteLabelingService whiteLabelingService)
                : base(configurationService, ServiceConfigurationName, true)
        {
            _coreSettingsService = coreSettingsService;
            _backgroundJobService = backgroundJobService;
            _wmiWrapperFactory = wmiWrapperFactory;
            _agentsValidationHelper = agentsValidationHelper;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentClientFactory = agentClientFactory;
            _agentsProvider = agentsProvider;
            _whiteLabelingService = whiteLabelingService;         
        }

        /// <summary>
        ///     Gets push installation image path.
        /// </summary>
        public string AgentImagePath
        {
            get
            {
                // Joins the core install root with the installer path from this service's
                // configuration. Path.Combine returns the second argument unchanged when it is
                // rooted.
                string installPath = _coreSettingsService.ReadConfiguration().InstallPath;
                return Path.Combine(installPath, this.ReadConfiguration().AgentInstallerPath);
            }
        }

        /// <summary>
        ///     Gets path of push install application.
        /// </summary>
        public string PushInstallImagePath
        {
            get
            {
                // The push-install helper executable is expected directly in the core install
                // directory.
                string installPath = _coreSettingsService.ReadConfiguration().InstallPath;
                return Path.Combine(installPath, "InstallService.exe");
            }
        }

        /// <summary>
        ///     Gets push install version.
        /// </summary>
        public Version DeployAgentVersion
        {
            get
            {
                // Reads the installer file's ProductVersion from disk on every access.
                // DetermineLatestAvailableVersion reads it several times per call. A missing file,
                // or a version string that is not dotted numbers, makes this getter throw.
                return new Version(FileVersionInfo.GetVersionInfo(this.AgentImagePath).ProductVersion);
            }
        }

        /// <summary>
        ///     Gets configuration for push installer.
        /// </summary>
        public PushInstallServiceConfiguration Configuration
        {
            get
            {
                // An empty stored CoreAddress is replaced by the local IP only in the returned
                // object and flagged as automatic. The stored configuration keeps the blank value.
                PushInstallServiceConfiguration config = this.ReadConfiguration();

                if (string.IsNullOrWhiteSpace(config.CoreAddress))
                {
                    config.CoreAddress = NetworkHelper.GetLocalIPStatic();
                    config.IsCoreAddressAutomaticallyDetermined = true;
                }
                else
                {
                    config.IsCoreAddressAutomaticallyDetermined = false;
                }

                return config;
            }

            set
            {
                // An automatically determined address is blanked before saving, so the next read
                // detects the local IP again instead of keeping the one seen now.
                if (value.IsCoreAddressAutomaticallyDetermined)
                {
                    value.CoreAddress = string.Empty;
                }

                this.WriteConfiguration(value);
            }
        }

        /// <summary>
        /// Sets the installation progress.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="status">The status.</param>
        public void SetInstallationProgress(Guid jobId, DeployStatus status)
        {
            _logger.Debug("Set installation progress for job '{0}': message type='{1}', progress='{2}'; message='{3}'", jobId, status.MessageType, status.Progress, status.Message);

            // Only child agent jobs of currently active push jobs are searched. An unknown or
            // finished job id makes the update a silent no-op.
            var pushInstallationJob = this.GetChildPushInstallJobById(jobId);
            if (pushInstallationJob != null)
            {
                pushInstallationJob.UpdateInstallStatus(status);
            }
        }

        /// <summary>
        ///     Checks if need to remove old product and install new one.
        /// </summary>
        /// <param name="removeProductId">Product id to remove.</param>
        /// <param name="installedProductVersion">Version of installed product.</param>
        /// <returns>True if need to remove old product and install new one.</returns>
        public bool IsRemoveAgentProductRequired(string removeProductId, Version installedProductVersion)
        {
            // Measures against the version of the installer on disk, not against the manifest
            // version that GetUpgradePreconditions uses.
            return IsRemoveAgentProductRequired(removeProductId, installedProductVersion, DeployAgentVersion);
        }

        /// <summary>
        ///     Run pushinstall. Method calls to appropriate wmi service and
        ///     start install service.
        /// </summary>
        /// <param name="request">Push install request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Push install job id.</returns>
        public Guid DeployAgents(PushInstallRequest request, CancellationToken cancellationToken)
        {
            // Validation marks failing machines with IsValidationFailed and a FailureReason rather
            // than throwing. Those machines are still copied into the job request, and
            // FillAgentIds skips them.
            this.ValidatePushInstallRequest(request);

            PushInstallJobRequest jobRequest = new PushInstallJobRequest()
                                               {
                                                   SimultaneousJobsCount = this.CurrentConfiguration.MaxParallelInstalls
                                               };
            jobRequest.Machines.AddRange(request.Machines);

            jobRequest.AddClusterRequest = request.AddClusterRequest;

            // Must run after Machines is filled, because FillAgentIds reads the machine list from
            // jobRequest.
            this.FillAgentIds(jobRequest, cancellationToken);

            // The job runs asynchronously; callers poll GetInstallationStatus with the returned
            // id.
            var task = _backgroundJobService.PushJobToStart(jobRequest);
            return task.Id;
        }

        /// <summary>
        ///     Checks if pushinstall can be run on machine.
        /// </summary>
        /// <param name="machine">Machine information.</param>
        /// <returns>Operating system family of the machine.</returns>
        public OperatingSystemFamily ValidateMachine(MachineInfo machine)
        {
            // Throws InvalidOperationException when neither the WMI probe nor the SSH probe
            // recognises the OS. As a side effect it sets machine.OperatingSystem, which
            // ValidateLinuxMachine below relies on.
            var operatingSystemData = this.GetOSData(machine);

            if (!IsMachineOSSupported(operatingSystemData))
            {
                // The service-pack variant of the message is used only when the service pack is
                // non-zero; Client7 with SP0 therefore gets the plain OS message.
                string errorMessage = operatingSystemData.ServicePackMajor != 0
                                          ? SafeFormatter.Format(
                                              PushInstallLocalization.Culture,
                                              PushInstallLocalization.NotSupportedWindowsOperatingSystem,
                                              operatingSystemData.OSFamily,
                                              operatingSystemData.ServicePackMajor,
                                              machine.HostName,
                                              _whiteLabelingService.WhiteLabelingInfo.AgentProductName)
                                          : SafeFormatter.Format(
                                              PushInstallLocalization.Culture,
                                              PushInstallLocalization.NotSupportedMachineOperatingSystem,
                                              operatingSystemData.OSFamily,
                                              machine.HostName,
                                              _whiteLabelingService.WhiteLabelingInfo.AgentProductName);
                _logger.Error(errorMessage);
                throw new ValidationException(errorMessage);
            }

            // Returns at once for non-Linux machines. On Linux it can throw ValidationException
            // for a root user, a user without sudo or missing kernel headers.
            ValidateLinuxMachine(machine);

            return operatingSystemData.OSFamily;
        }

        /// <summary>
        ///     Requests os type for machine.
        /// </summary>
        /// <param name="machine">Machine for request os type.</param>
        /// <returns>Operating system family of the machine.</returns>
        public OperatingSystemFamily GetMachineOS(MachineInfo machine)
        {
            // Goes through the same cache and probes as validation, so it also sets
            // machine.OperatingSystem.
            return GetOSData(machine).OSFamily;
        }

        /// <summary>
        ///     Requests installation job status.
        /// </summary>
        /// <param name="jobId">Id of installation job.</param>
        /// <returns>Installation job status.</returns>
        public JobStatus GetInstallationStatus(Guid jobId)
        {
            // Only child jobs are searched, so a top-level job id, or a job with no children,
            // yields Unknown. SingleOrDefault throws if two child jobs carry the same id.
            var job = _backgroundJobsProvider.AllJobsInfo
                                             .Where(x => x.ChildJobsInfo != null && x.ChildJobsInfo.Any())
                                             .SelectMany(x => x.ChildJobsInfo)
                                             .SingleOrDefault(x => x.Id == jobId);

            if (job == null)
            {
                return JobStatus.Unknown;
            }

            // A failed parent overrides the child's own status, so children of a failed batch
            // report Failed even if they never reached a final state.
            if (job.ParentJobId.HasValue && job.ParentJobId.Value != Guid.Empty)
            {
                BackgroundJobInfo parentJob = _backgroundJobsProvider.AllJobsInfo.SingleOrDefault(x => x.Id == job.ParentJobId);
                if (parentJob != null && parentJob.Status == JobStatus.Failed)
                {
                    return parentJob.Status;
                }
            }

            return job.Status;
        }
        
        /// <summary>
        ///     Retrieves information about currently installed Replay products on the machine using inventory information.
        /// </summary>
        /// <param name="machine">
        ///     Machine to retrieve information for.
        /// </param>
        /// <returns>
        ///     A collection of product information from the inventory.
        /// </returns>
        public IEnumerable<ProductInfo> GetInstalledProducts(MachineInfo machine)
        {
            // Results are cached per machine key with a 15-second sliding expiry (set below), so
            // repeated calls close together reuse one remote query.
            string cacheKey = string.Format(CultureInfo.InvariantCulture, "installedProducts_{0}", machine.Key);
            var cachedResult = MemoryCache.Default.Get(cacheKey) as IEnumerable<ProductInfo>;

            if (cachedResult != null)
            {
                return cachedResult;
            }

            // Only Windows families take the WMI path. Linux and any other value, Unknown
            // included, go through SSH.
            if (machine.OperatingSystem.IsWindows())
            {
                IWmiWrapper wmiAdapter =
                    _wmiWrapperFactory.Create(machine.HostName, machine.Credentials.UserName, machine.Credentials.PasswordDecrypted, false);
                cachedResult = wmiAdapter.GetProductInfoListFromRegistry(
                    new[]
                        {
                            AgentDefaultFeaturesId,
                            RccDefaultFeaturesId,
                            FlrDefaultFeaturesId,
                            MonoDefaultFeaturesId,
                            VirtualDiskDefaultFeaturesId
                        },
                    true);
            }
            else
            {
                // The package query needs an elevated session. ReleaseCached in the finally
                // returns the cached connection even when the query throws.
                RemoteLinuxMachine linuxMachine = GetCachedLinuxMachineByInfo(machine, ElevationRequestStrategy.Required);
                try
                {
                    cachedResult = linuxMachine.PackageManager.GetProductInfoList(new[]
                                                                                      {
                                                                                          "garnenor-agent",
                                                                                          "garnenor-mono",
                                                                                          "garnenor-vss",
                                                                                          "garnenor-vdisk",
                                                                                          _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux
                                                                                      });
                }
                finally
                {
                    linuxMachine.ReleaseCached();
                }
            }

            // The sliding expiry restarts on every read, so a machine polled more often than every
            // 15 seconds keeps serving the same inventory.
            MemoryCache.Default.Set(cacheKey, cachedResult, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(15) });
            return cachedResult;
        }

        /// <summary>
        ///     Determines upgrade preconditions for a given machine.
        /// </summary>
        /// <param name="machine">
        ///     An agent to determine preconditions for.
        /// </param>
        /// <returns>
        ///     Determined upgrade preconditions.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception inside means that we cannot specify the upgrade preconditions due to the lack of information.")]
        public UpgradePreconditions GetUpgradePreconditions(MachineInfo machine)
        {
            // The OS is looked up only when the caller left it Unknown. GetInstalledProducts below
            // picks its query from this value.
            if (machine.OperatingSystem == OperatingSystemFamily.Unknown)
            {
                machine.OperatingSystem = this.GetMachineOS(machine);
            }

            // A DNS failure surfaces here as AgentConnectionException before any WMI or SSH
            // connection is attempted.
            TryResolveMachineHostName(machine);

            ProductInfoCollection installedProducts;
            OperatingSystemFamily operatingSystem = machine.OperatingSystem;
            try
            {
                installedProducts = new ProductInfoCollection(GetInstalledProducts(machine));
            }
            catch (Exception e)
            {
                // On Linux an SSH failure is not fatal: the agent is asked for its own version
                // over HTTPS instead, and the result is marked as lacking upgrade permissions.
                if (operatingSystem.IsLinux() && e is SshException)
                {
                    UpgradePreconditions linuxPreconditions = this.GetLinuxUpgradePreconditionsWithoutSsh(machine);
                    linuxPreconditions.HasUpgradePermissions = false;
                    return linuxPreconditions;
                }

                // Every other inventory failure, including WMI errors on Windows, is logged and
                // wrapped with the host name.
                _logger.Error(PushInstallLocalization.FailedGetInstalledProductInfo, machine.HostName, _whiteLabelingService.WhiteLabelingInfo.AgentProductName);
                throw new OperationFailedException(
                    SafeFormatter.Format(
                        CultureInfo.InvariantCulture,
                        PushInstallLocalization.FailedGetInstalledProductInfo,
                        machine.HostName,
                        _whiteLabelingService.WhiteLabelingInfo.AgentProductName),
                    e);
            }

            // An empty inventory means no known product is installed. On Linux, a user without
            // sudo still gets agent-reported preconditions without upgrade permission. Otherwise
            // only the installer version is reported, and no manifest is fetched.
            if (!installedProducts.Any())
            {
                if (operatingSystem.IsLinux())
                {
                    RemoteLinuxMachine linuxMachine = GetCachedLinuxMachineByInfo(machine, ElevationRequestStrategy.Required);
                    try
                    {
                        bool isUserSudoer = linuxMachine.CheckIfUserHasSudoPrivileges();
                        if (!isUserSudoer)
                        {
                            UpgradePreconditions linuxPreconditions = this.GetLinuxUpgradePreconditionsWithoutSsh(machine);
                            linuxPreconditions.HasUpgradePermissions = false;
                            return linuxPreconditions;
                        }
                    }
                    finally
                    {
                        linuxMachine.ReleaseCached();
                    }
                }

                return new UpgradePreconditions { LatestAvailableProductVersion = this.DeployAgentVersion };
            }

            OSData machineOsData;
            try
            {
                // Normally answered from the five-minute OS cache filled during the lookups above.
                // A failure is wrapped with the host name.
                machineOsData = this.GetOSData(machine);
            }
            catch (Exception e)
            {
                _logger.Error(PushInstallLocalization.FailedGetOSInfo, machine.HostName);
                throw new OperationFailedException(
                    SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.FailedGetOSInfo, machine.HostName),
                    e);
            }

            // The latest version comes from the remote manifest for the OS family and falls back
            // to the installer version when that cannot be read.
            UpgradePreconditions preconditions = new UpgradePreconditions
                                     {
                                         LatestAvailableProductVersion = this.DetermineLatestAvailableVersion(machineOsData.OSFamily),
                                         InstalledProducts = installedProducts,
                                         OldestSupportedAgentVersion = OldestSupportedAgentVersion
                                     };

            // The first entry in the collection is taken as the agent whose version decides the
            // upgrade.
            var productInfo = installedProducts.First();
            Version installedAgentVersion = productInfo.Version;

            preconditions.InstalledProductVersion = installedAgentVersion;
            bool isOperatingSystemSupported = IsMachineOSSupported(machineOsData);
            preconditions.IsOperatingSystemSupported = isOperatingSystemSupported;

            if (isOperatingSystemSupported)
            {
                if (preconditions.LatestAvailableProductVersion.Major == installedAgentVersion.Major)
                {
                    if (installedAgentVersion.Revision == UnspecifiedRevision
                        && installedAgentVersion.Build != UnspecifiedBuild
                        && preconditions.LatestAvailableProductVersion.Revision != UnspecifiedRevision)
                    {
                        preconditions.LatestAvailableProductVersion = new Version(
                            preconditions.LatestAvailableProductVersion.Major,
                            preconditions.LatestAvailableProductVersion.Minor,
                            preconditions.LatestAvailableProductVersion.Revision);
                        preconditions.InstalledProductVersion = new Version(
                            installedAgentVersion.Major,
                            installedAgentVersion.Minor,
                            1,
                            installedAgentVersion.Build);
                    }
                }

                if (preconditions.LatestAvailableProductVersion > installedAgentVersion)
                {
                    // Uses the possibly shortened latest version, so the same normalisation inside
                    // IsRemoveAgentProductRequired sees consistent input.
                    preconditions.IsUninstallRequired =
                        IsRemoveAgentProductRequired(productInfo.IdentifyingNumber, installedAgentVersion, preconditions.LatestAvailableProductVersion);
                    preconditions.IsUpgradeAvailable = true;
                }
            }

            bool shouldThrowExceptionAboutUnsupportedVersionOfAgent =
                preconditions.InstalledProductVersion < preconditions.OldestSupportedAgentVersion
                && !preconditions.IsOperatingSystemSupported;
            if (shouldThrowExceptionAboutUnsupportedVersionOfAgent)
            {
                throw new OperationFailedException(
                    SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.UnsupportedVersionOfTheAgent, machine.HostName));
            }

            return preconditions;
        }

        /// <summary>
        ///     Starts agent service on remote machine.
        /// </summary>
        /// <param name="machine">Remote machine.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch all exception types.")]
        public void StartAgentService(MachineInfo machine)
        {
            // Works only through WMI, so it targets Windows hosts. Every failure is logged and
            // swallowed, and the method never reports whether the service actually reached
            // Running.
            _logger.Info("Starting agent service on {0} ...", machine.HostName);
            IWmiWrapper wmiDomainAdapter =
                _wmiWrapperFactory.Create(machine.HostName, machine.Credentials.UserName, machine.Credentials.PasswordDecrypted, false);
            try
            {
                wmiDomainAdapter.StartService(_whiteLabelingService.WhiteLabelingInfo.AgentServiceName, false);

                var numberOfRetries = 1;
                var retryStartDate = DateTime.UtcNow;

                // Checks at least once and stops on Running, Stopped, missing service info or
                // after ten minutes. With 10-second sleeps that is about 61 checks at most.
                do
                {
                    _logger.Info("Wait while agent service will be in running state. Retry count = {0}", numberOfRetries);
                    ServiceInfo serviceInfo = wmiDomainAdapter.GetServiceInfo(_whiteLabelingService.WhiteLabelingInfo.AgentServiceName);
                    if (serviceInfo == null)
                    {
                        _logger.Warn("Error during get service info. Agent service info is null.");
                        break;
                    }

                    if (serviceInfo.State == State.Running)
                    {
                        _logger.Info("Agent service has been started.");
                        break;
                    }

                    if (serviceInfo.State == State.Stopped)
                    {
                        _logger.Warn("Agent service has been stopped during start process.");
                        break;
                    }

                    Thread.Sleep(RetryTimeoutInMiliseconds);

                    numberOfRetries++;
                }
                while (DateTime.UtcNow - retryStartDate <= PushInstallService.WaitTimeout);
            }
            catch (WmiException e)
            {
                // Result code 10 counts as success. Other WMI errors are only logged as warnings.
                if (e.ResultCode == ServiceAlreadyRunningResultCode)
                {
                    return;
                }

                _logger.WarnException(e, "Wmi error during starting Agent service.");
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Error during starting Agent service.");
            }
        }

        /// <summary>
        ///     Detects the latest available version for given operating system family.
        /// </summary>
        /// <param name="operatingSystemFamily"> The operating system family. </param>
        /// <returns> Latest available version. </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Obsolete, annoying and outdated rule!")]
        public Version DetermineLatestAvailableVersion(OperatingSystemFamily operatingSystemFamily)
        {
            if (operatingSystemFamily.IsLinux())
            {
                Uri linuxAddress = new Uri(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}/{1}/version",
                    _whiteLabelingService.WhiteLabelingInfo.LinuxBucketWebAddress,
                    string.Join(".", new[] { this.DeployAgentVersion.Major, this.DeployAgentVersion.Minor, this.DeployAgentVersion.Build })));
                byte[] linuxManifest = DownloadDataFromAddress(linuxAddress);

                if (linuxManifest == null)
                {
                    return this.DeployAgentVersion;
                }

                Version result;

                try
                {
                    result = Version.Parse(Encoding.ASCII.GetString(linuxManifest));
                }
                catch (Exception)
                {
                    return this.DeployAgentVersion;
                }

                return result;
            }

            if (operatingSystemFamily.IsWindows())
            {
                // Windows: the release manifest is tried first and the develop manifest second; if
                // neither downloads, the installer version is used.
                Uri address = new Uri(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}/release-{1}.manifest",
                    _whiteLabelingService.WhiteLabelingInfo.BucketWebAddress,
                    string.Join(".", new[] { this.DeployAgentVersion.Major, this.DeployAgentVersion.Minor, this.DeployAgentVersion.Build })));

                byte[] manifest = DownloadDataFromAddress(address);

                if (manifest == null)
                {
                    address = new Uri(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}/develop-{1}.manifest",
                        _whiteLabelingService.WhiteLabelingInfo.BucketWebAddress,
                        string.Join(".", new[] { this.DeployAgentVersion.Major, this.DeployAgentVersion.Minor, this.DeployAgentVersion.Build })));

                    manifest = DownloadDataFromAddress(address);
                    
                    if (manifest == null)
                    {
                        return this.DeployAgentVersion;
                    }

                }

                Version result;

                try
                {
                    var latestAvailableBuild = int.Parse(Encoding.ASCII.GetString(manifest).Split('/').Last(), CultureInfo.InvariantCulture);
                    result = new Version(this.DeployAgentVersion.Major, this.DeployAgentVersion.Minor, this.DeployAgentVersion.Build, latestAvailableBuild);
                }
                catch (Exception)
                {
                    return this.DeployAgentVersion;
                }

                return result;
            }

            // cannot determine latest available version, because operating system is unknown
            return this.DeployAgentVersion;
        }

        /// <summary>
        /// Releasing all unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether or not to dispose managed resources.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not fail the Dispose step")]
        protected override void Dispose(bool disposing)
        {
            // Clears the shared SSH connection cache and every MemoryCache.Default entry with this
            // service's key prefixes. Each removal failure is logged separately so one bad entry
            // does not stop the rest or the base Dispose.
            if (disposing)
            {
                RemoteLinuxMachine.CleanCache();
                var cachedKeys = MemoryCache.Default
                                            .Where(x => x.Key.StartsWith("OSDataCache_", StringComparison.Ordinal) || x.Key.StartsWith("installedProducts_", StringComparison.Ordinal))
                                            .Select(y => y.Key);
                foreach (var key in cachedKeys)
                {
                    try
                    {
                        MemoryCache.Default.Remove(key);
                    }
                    catch (Exception e)
                    {
                        _logger.WarnException(e, "Failed to remove cache entry: {0}", key);
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///     Configuration update callback for ConfigurableService base.
        /// </summary>
        /// <param name="oldConfiguration">CfgService before update.</param>
        /// <param name="newConfiguration">CfgService after update.</param>
        protected override void ApplyConfiguration(PushInstallServiceConfiguration oldConfiguration, PushInstallServiceConfiguration newConfiguration)
        {
        }
#pragma warning restore 1591

        /// <summary>
        /// Asks the agent itself over HTTPS on machine.Port and uses its reported version as the
        /// single installed product. Because ServicePackMajor stays 0, OS support depends only on
        /// the family stored in machine.OperatingSystem.
        /// </summary>
        private UpgradePreconditions GetLinuxUpgradePreconditionsWithoutSsh(MachineInfo machine)
        {
            Uri uri = AgentClientFactory.GetAgentUri(machine.HostName, (uint)machine.Port, Uri.UriSchemeHttps);
            var agentClient = this._agentClientFactory.Create(uri, new AgentCredentials(machine.Credentials));
            var agentMetadata = agentClient.GetCurrentMetadata(
                new MetadataCredentials { DefaultCredentials = machine.Credentials },
                CancellationToken.None);
            var productInfo = new ProductInfo
                                  {
                                      Version = agentMetadata.Version,
                                      Name = _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                                      PackageName = _whiteLabelingService.WhiteLabelingInfo.AgentPackageNameLinux
                                  };

            OSData machineOsData = new OSData { OSFamily = machine.OperatingSystem };
            bool isOperatingSystemSupported = IsMachineOSSupported(machineOsData);
            UpgradePreconditions upgradePreconditions = new UpgradePreconditions
            {
                LatestAvailableProductVersion = this.DetermineLatestAvailableVersion(machineOsData.OSFamily),
                InstalledProducts = new ProductInfoCollection { productInfo },
                OldestSupportedAgentVersion = OldestSupportedAgentVersion,
                InstalledProductVersion = agentMetadata.Version,
                IsOperatingSystemSupported = isOperatingSystemSupported
            };
            // Agents reporting major version 1 never get upgrade flags. For others, an upgrade is
            // offered when the OS is supported and the latest version is newer. Uninstall is
            // required below major 6; for example, agent 5.4.3 against latest 6.2.0 gives
            // IsUninstallRequired and IsUpgradeAvailable both true.
            if (agentMetadata.Version.Major != 1)
            {
                if (isOperatingSystemSupported && upgradePreconditions.LatestAvailableProductVersion > agentMetadata.Version)
                {
                    upgradePreconditions.IsUninstallRequired = agentMetadata.Version.Major < 6;
                    upgradePreconditions.IsUpgradeAvailable = true;
                }
            }

            return upgradePreconditions;
        }

        /// <summary>
        /// Rules, in order: an empty id gives false; an id that is not a GUID gives true; the Flr,
        /// Mono or VirtualDisk id gives true; otherwise the result is true only when the version
        /// being deployed is older than the installed one.
        /// </summary>
        private static bool IsRemoveAgentProductRequired(string removeProductId, Version installedProductVersion, Version deployAgentVersion)
        {
            if (string.IsNullOrEmpty(removeProductId))
            {         
                return false;
            }

            Guid removedProductIdGuid;
            if( !Guid.TryParse(removeProductId, out removedProductIdGuid ))
            {
                return true;
            }

            if (deployAgentVersion.Major == installedProductVersion.Major)
            {
                if (installedProductVersion.Revision == UnspecifiedRevision
                        && installedProductVersion.Build != UnspecifiedBuild
                        && deployAgentVersion.Revision != UnspecifiedRevision)
                {
                    deployAgentVersion = new Version(
                        deployAgentVersion.Major,
                        deployAgentVersion.Minor,
                        deployAgentVersion.Revision);
                }
            }

            // string.Equals(string) is ordinal and case-sensitive, so only the upper-case form of
            // these GUID strings matches.
            return removeProductId.Equals(VirtualDiskDefaultFeaturesId) || removeProductId.Equals(MonoDefaultFeaturesId)
                   || removeProductId.Equals(FlrDefaultFeaturesId) || deployAgentVersion < installedProductVersion;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't care if anything fails.")]
        private void FillAgentIds(PushInstallJobRequest jobRequest, CancellationToken cancellationToken)
        {
            object locker = new object();
            Parallel.ForEach(
                jobRequest.Machines.Where(x => !x.IsValidationFailed),
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                machine =>
                {
                    try
                    {
                        AgentDescriptor agentDescriptor = AgentDescriptor.GetEmptyDescriptor(
                                machine.Credentials.UserName,
                                machine.Credentials.PasswordDecrypted,
                                machine.DisplayName,
                                machine.HostName,
                                (uint)machine.Port,
                                machine.SshPort,
                                true);

                        IAgentClient client = this._agentClientFactory.Create(agentDescriptor.HostUri, agentDescriptor.Credentials);

                        // The cancellation token reaches only this verification call.
                        // Parallel.ForEach itself is not given it.
                        Guid agentId = client.VerifyConnectWithOptionalAuthentication(true, cancellationToken);
                        if (this._agentsProvider.AllKnownAgents.ContainsKey(agentId))
                        {
                            // The lock serialises Add calls coming from the parallel workers into
                            // the shared AgentIds collection.
                            lock (locker)
                            {
                                jobRequest.AgentIds.Add(agentId);
                            }
                        }
                    }
                    catch
                    {
                        // Ignored
                    }
                });
        }

        private IAgentPushInstallJob GetChildPushInstallJobById(Guid jobId)
        {
            // Looks through the child jobs of active push jobs and returns the first agent job
            // with the id, or null when none matches.
            return this._backgroundJobsProvider.GetActiveJobs<IPushInstallJob>()
                                               .SelectMany(pushJob => pushJob.ChildJobs.OfType<IAgentPushInstallJob>()
                                                                             .Where(agentJob => agentJob.Id == jobId))
                                               .FirstOrDefault();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void ValidatePushInstallRequest(PushInstallRequest request)
        {
            // Snapshot of the requests of currently running push jobs. A host appearing in any of
            // them fails validation, compared case-insensitively.
            List<PushInstallJobRequest> jobRequests = this.GetPushInstallJobRequests().ToList();

            // Machines already flagged by the caller are skipped and keep their existing failure
            // reason.
            foreach (PushInstallMachine machine in request.Machines.Where(x => !x.IsValidationFailed))
            {
                if (jobRequests.Any(
                    installJob => installJob.Machines.Any(
                        installMachine => installMachine.HostName.Equals(machine.HostName, StringComparison.OrdinalIgnoreCase))))
                {
                    _logger.Error(PushInstallLocalization.InstallationIsAlreadyInProgress);
                    machine.IsValidationFailed = true;
                    machine.FailureReason = new WCFClientBase.ServerError(new InvalidOperationException(PushInstallLocalization.InstallationIsAlreadyInProgress));
                    continue;
                }

                try
                {
                    // Any exception, including DNS or connection failures from GetOSData, becomes
                    // the machine's FailureReason instead of aborting the whole request.
                    OSData machineOSData = this.GetOSData(machine);
                    if (!IsMachineOSSupported(machineOSData))
                    {
                        machine.IsValidationFailed = true;
                        machine.FailureReason = new WCFClientBase.ServerError(
                            new InvalidOperationException(
                                SafeFormatter.Format(
                                    PushInstallLocalization.Culture,
                                    PushInstallLocalization.NotSupportedMachineOperatingSystem,
                                    machineOSData.OSFamily,
                                    machine.DisplayName,
                                    _whiteLabelingService.WhiteLabelingInfo.AgentProductName)));
                    }
                }
                catch (Exception e)
                {
                    machine.IsValidationFailed = true;
                    machine.FailureReason = new WCFClientBase.ServerError(e);
                }
            }

            // Only machines that passed the checks above are handed to the validation helper.
            request.Machines.Where(x => !x.IsValidationFailed).ForEach(this._agentsValidationHelper.ValidateAgentPushInstallMachine);
        }

        private IEnumerable<PushInstallJobRequest> GetPushInstallJobRequests()
        {
            return this._backgroundJobsProvider.GetRunningJobs<IPushInstallJob>()
                                               .Where(installJob => installJob.Request is PushInstallJobRequest)
                                               .Select(installJob => (PushInstallJobRequest)installJob.Request);
        }

        /// <summary>
        /// Whether agents can be pushed to an OS family. The six listed families are unsupported;
        /// Client7 needs at least SP1; any family not listed, Unknown included, is accepted through
        /// the default branch. For example, Client7 with SP0 gives false and with SP1 gives true.
        /// </summary>
        private static bool IsMachineOSSupported(OSData operatingSystemData)
        {
            OperatingSystemFamily osFamily = operatingSystemData.OSFamily;
            ushort servicePack = operatingSystemData.ServicePackMajor;
            switch (osFamily)
            {
                case OperatingSystemFamily.Server2000Family:
                case OperatingSystemFamily.ClientXp:
                case OperatingSystemFamily.Server2003Family:
                case OperatingSystemFamily.ClientVista:
                case OperatingSystemFamily.Server2008Family:
                case OperatingSystemFamily.Client8:
                    break;
                case OperatingSystemFamily.Client7:
                    if (servicePack >= 1)
                    {
                        return true;
                    }

                    break;
                default:
                    return true;
            }

            // Reached only for the listed families and for Client7 below SP1.
            return osFamily.IsLinux();
        }
        
        [SuppressMessage("Microsoft.Usage", "CA2200:RethrowToPreserveStackDetails", Justification = "I know what I'm doing.")]
        private OSData GetOSData(MachineInfo machine)
        {
            // A cache hit also copies the family onto machine.OperatingSystem, so callers see the
            // same side effect whether or not the probes run.
            string cacheKey = string.Format(CultureInfo.InvariantCulture, "OSDataCache_{0}", machine.Key);
            var result = MemoryCache.Default.Get(cacheKey) as OSData;
            if (result != null)
            {
                machine.OperatingSystem = result.OSFamily;
                return result;
            }

            TryResolveMachineHostName(machine);

            Task windowsGetOSFamilyTask = null;
            Task linuxGetOSFamilyTask = null;

            try
            {
                // The Windows and Linux probes run concurrently because the OS is not known in
                // advance. Each writes result and the five-minute cache only when it recognises
                // the OS; if both do, the last writer wins.
                windowsGetOSFamilyTask = Task.Factory.StartNew(
                    () =>
                        {
                            var osData = this.GetWindowsOSData(machine);
                            if (osData.OSFamily != OperatingSystemFamily.Unknown)
                            {
                                result = osData;
                                MemoryCache.Default.Set(cacheKey, osData, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(5) });
                            }
                        });

                linuxGetOSFamilyTask = Task.Factory.StartNew(
                    () =>
                        {
                            var osData = GetLinuxOSData(machine);
                            if (osData.OSFamily != OperatingSystemFamily.Unknown)
                            {
                                result = osData;
                                MemoryCache.Default.Set(cacheKey, osData, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(5) });
                            }
                        });

                // Most probe errors are turned into an empty OSData inside the probes. Only
                // OperationFailedException from WMI and ValidationException from SSH reach this
                // wait as an AggregateException.
                Task.WaitAll(new[] { windowsGetOSFamilyTask, linuxGetOSFamilyTask });
            }
            catch (AggregateException exception)
            {
                // Unwraps the first inner exception so callers receive, for example, a
                // ValidationException rather than an AggregateException.
                throw exception.InnerException ?? exception;
            }
            finally
            {
                if (windowsGetOSFamilyTask != null)
                {
                    windowsGetOSFamilyTask.Dispose();
                }

                if (linuxGetOSFamilyTask != null)
                {
                    linuxGetOSFamilyTask.Dispose();
                }
            }

            // Neither probe recognised the OS, which is treated as the host being unreachable.
            if (result == null || result.OSFamily == OperatingSystemFamily.Unknown)
            {
                _logger.Error(PushInstallLocalization.NoConnectionCouldBeMade);
                throw new InvalidOperationException(PushInstallLocalization.NoConnectionCouldBeMade);
            }

            // This runs on a cache miss. On a cache hit machine.OperatingSystem is assigned
            // before the early return.
            machine.OperatingSystem = result.OSFamily;

            return result;
        }

        /// <summary>
        /// The resolved addresses are discarded; the call only proves that the name resolves. Only
        /// SocketException is translated into AgentConnectionException.
        /// </summary>
        private static void TryResolveMachineHostName(MachineInfo machine)
        {
            try
            {
                Dns.GetHostAddresses(machine.HostName);
            }
            catch (SocketException e)
            {
                _logger.WarnException(e, "Can not resolve hostname {0}. Probably there is some dns issue", machine.HostName);
                throw new AgentConnectionException(
                    SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.CanNotResolveAgentHostName, machine.HostName),
                    e);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to")]
        private OSData GetWindowsOSData(MachineInfo machine)
        {
            // A host that answers WMI but reports an Unknown family raises
            // OperationFailedException, which is rethrown. Any other failure, such as a
            // non-Windows or unreachable host, returns an empty OSData so that the Linux probe's
            // answer can stand.
            try
            {
                IWmiWrapper wmiDomainAdapter =
                    _wmiWrapperFactory.Create(machine.HostName, machine.Credentials.UserName, machine.Credentials.PasswordDecrypted, false);
                OSVersionInfoWmi osInfo = wmiDomainAdapter.GetOSInfo();
                if (osInfo.OsFamily == OperatingSystemFamily.Unknown)
                {
                    throw new OperationFailedException(
                        SafeFormatter.Format(CultureInfo.InvariantCulture, PushInstallLocalization.FailedDetermineOperatingSystemFamily, osInfo.OsFamily));
                }

                OSData data = new OSData
                {
                    OSFamily = osInfo.OsFamily,
                    ServicePackMajor = osInfo.WmiVersionInfo.ServicePackMajor
                };
                return data;
            }
            catch (Exception exception)
            {
                if (exception is OperationFailedException)
                {
                    throw;
                }

                return new OSData();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to")]
        private static OSData GetLinuxOSData(MachineInfo machine)
        {
            RemoteLinuxMachine linuxMachine = null;
            try
            {
                // Borrows a cached SSH connection that is preferably elevated. ValidationException
                // is rethrown, other errors give an empty OSData, and the finally always returns
                // the connection.
                linuxMachine = GetCachedLinuxMachineByInfo(machine, ElevationRequestStrategy.PreferredIfPossible, SshChannelType.FileOperationsChannel);
                // Linux has no service packs, so 0 is stored and the Client7 service-pack rule
                // never applies.
                OSData data = new OSData { OSFamily = linuxMachine.OperatingSystem, ServicePackMajor = 0 };
                return data;
            }
            catch (Exception exception)
            {
                if (exception is ValidationException)
                {
                    throw;
                }

                return new OSData();
            }
            finally
            {
                if (linuxMachine != null)
                {
                    linuxMachine.ReleaseCached();
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "I need it")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Serialization must return default value if failed.")]
        private static byte[] DownloadDataFromAddress(Uri address)
        {
            try
            {
                if (address == null)
                {
                    throw new ArgumentNullException("address");
                }
                WebRequest request = WebRequest.Create(address);
                request.Method = "GET";
                var response = request.GetResponse();
                var httpWebResponse = response as HttpWebResponse;
                // A response that is not HTTP, for example for a file URI, is closed, and the
                // resource is read again in full with WebClient.
                if (httpWebResponse == null)
                {
                    response.Close();
                    byte[] arrayData;
                    using (var client = new WebClient())
                    {
                        arrayData = client.DownloadData(address);
                    }
                    try
                    {
                        return arrayData;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                // A declared empty body is treated as a failure and ends up as null through the
                // outer catch.
                if (httpWebResponse.ContentLength == 0)
                {
                    throw new InvalidOperationException();
                }
                try
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        // The buffer is sized from ContentLength. An unknown length of -1 makes
                        // the allocation throw, which also yields null.
                        byte[] returnArray = new byte[httpWebResponse.ContentLength];
                        int totalRead = 0;
                        if (stream != null)
                        {
                            int read;
                            // Read may return fewer bytes than asked, so the loop continues until
                            // the buffer is full or the stream ends.
                            while (totalRead < returnArray.Length
                                   && (read = stream.Read(returnArray, totalRead, returnArray.Length - totalRead)) > 0)
                            {
                                totalRead += read;
                            }
                        }

                        // A body that ends early still returns the full-size array, with zero
                        // bytes after the data read. Only a body with nothing read gives null.
                        if (totalRead > 0)
                        {
                            return returnArray;
                        }

                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    response.Close();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Linux-only checks, in order: the user must not be root, must have sudo rights, and the
        /// running kernel must have headers available. Each failure throws ValidationException, and
        /// the SSH connection is released in every case.
        /// </summary>
        private static void ValidateLinuxMachine(MachineInfo machine)
        {
            if (!machine.OperatingSystem.IsLinux())
            {
                return;
            }

            RemoteLinuxMachine linuxMachine = GetCachedLinuxMachineByInfo(machine);
            try
            {
                // The user name is quoted so it reaches the remote shell as a single literal
                // argument.
                var sudoUsersResult = linuxMachine.ExecuteCommand(
                    string.Format(CultureInfo.InvariantCulture, "id -u {0}", QuoteShellArgument(machine.Credentials.UserName)));
                // If the command's ExitSignal equals "0", the account is treated as root and
                // rejected.
                if (string.Equals(sudoUsersResult.ExitSignal, 0.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ValidationException(PushInstallLocalization.RootUserRestricted);
                }

                if (!linuxMachine.CheckIfUserHasSudoPrivileges())
                {
                    throw new ValidationException(
                        SafeFormatter.Format(PushInstallLocalization.Culture, PushInstallLocalization.UserHasNoSudoPrivileges, machine.Credentials.UserName));
                }

                if (!linuxMachine.CheckIfKernelHeadersAvailableForCurrentKernel())
                {
                    throw new ValidationException(PushInstallLocalization.NoKernelHeaders);
                }
            }
            finally
            {
                if (linuxMachine != null)
                {
                    linuxMachine.ReleaseCached();
                }
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into the sequence '\''
        /// (close, escaped quote, reopen). For example, o'neil becomes 'o'\''neil', and null
        /// becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Builds SSH session parameters from the machine's host, credentials and SSH port, and
        /// borrows a cached connection. Every caller must call ReleaseCached, which they do in
        /// finally blocks.
        /// </summary>
        private static RemoteLinuxMachine GetCachedLinuxMachineByInfo(
            MachineInfo machine,
            ElevationRequestStrategy elevation = ElevationRequestStrategy.PreferredIfPossible,
            SshChannelType channel = SshChannelType.FileOperationsChannel)
        {
            SshSessionParameters sshSessionParameters = new SshSessionParameters
                                                        {
                                                            Host = machine.HostName,
                                                            UserName = machine.Credentials.UserName,
                                                            Password = machine.Credentials.PasswordDecrypted,
                                                            Port = machine.SshPort,
            };
            return RemoteLinuxMachine.GetCached(sshSessionParameters, channel, elevation);
        }

        /// <summary>
        /// OS family plus service-pack major number, as produced by the probes. A
        /// default-constructed instance is what the probes return when they fail.
        /// </summary>
        private class OSData
        {
            public OperatingSystemFamily OSFamily { get; set; }

            public ushort ServicePackMajor { get; set; }
        }
    }
}
