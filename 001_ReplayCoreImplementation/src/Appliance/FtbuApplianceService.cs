/*
 * Keeps the appliance's first-boot setup state (EULA acceptance, configured flag, start URL, setup
 * job status and mode) in a persisted FtbuConfiguration that is read and written through the
 * ConfigurableService base. It also adds or removes a secondary web endpoint on the web server,
 * and it asks the virtual disk service and the provisioning planner to describe existing volumes
 * and size plans. The basic setup job is tracked by the shared _basicFtbuSetupJobId field.
 * Initialize pushes again any request stored in the configuration, and ForceBasicFtbuSetup resets
 * the stored status before it pushes a new job. GetBasicFtbuSetupJobState combines the stored
 * status with the live job's status. MarkFtbuConfigured raises FtbuConfigured, and the constructor
 * wires that event to stop network scanner caching.
 */
namespace Replay.Core.Implementation.Appliance
{
    using System;
    using System.Globalization;
    using System.Linq;

    using Replay.Common.Contracts.Appliance;
    using Replay.Core.Contracts.Appliance;
    using Replay.Core.Contracts.Appliance.Ftbu;
    using Replay.Core.Contracts.Appliance.Ftbu.DataServices;
    using Replay.Core.Contracts.Appliance.Virtual;
    using Replay.Core.Implementation.Appliance.Ftbu;
    using Replay.Core.Implementation.Appliance.Physical.Ftbu;
    using Replay.Core.Implementation.Appliance.Virtual.Ftbu;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Contracts.Hosting;
    using Replay.ServiceHost.Contracts.Services;
    using Replay.ServiceHost.Implementation.Services;
    using Replay.Logging;
    using Contracts.BackgroundJobs;
    using Common.Contracts.NetworkScanner;
    using Replay.Reporting.Contracts;

    public class FtbuApplianceService : ConfigurableService<FtbuConfiguration>, IFtbuApplianceService
    {
        /// <summary>
        /// Passed to the base constructor as the name under which the FtbuConfiguration is stored.
        /// </summary>
        public const string ServiceConfigurationName = "FtbuConfiguration";
        private const string FtbuVirtualRoot = "ftbu";
        /// <summary>
        /// Resolved against the endpoint base address, which ends in a slash, so it is appended
        /// under that path rather than replacing its last segment.
        /// </summary>
        private const string FtbuFirstStepRelativeUrl = "Ftbu/ApplianceSetupStep";
        private const string FtbuWebEndpointName = "Ftbu.Web";
        private static readonly string _defaultFtbuVirtualPath = string.Format(CultureInfo.InvariantCulture, "/{0}/{1}/", "apprecovery", FtbuVirtualRoot);
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IApplianceVirtualDiskService _applianceVirtualDiskService;
        private readonly IProvisioningPlanner _provisioningPlanner;
        private readonly ILicenseSpaceProvider _licenseSpaceProvider;
        private readonly IWebServer _webServer;

        /// <summary>
        /// Guid.Empty means no setup job has been pushed by this instance. The id is kept only in
        /// memory and is not written to the configuration.
        /// </summary>
        private Guid _basicFtbuSetupJobId = Guid.Empty;

        public FtbuApplianceService(IWebServer webServer, IConfigurationService configurationService, IBackgroundJobService backgroundJobService, IApplianceVirtualDiskService applianceVirtualDiskService, IProvisioningPlanner provisioningPlanner, ILicenseSpaceProvider licenseSpaceProvider, INetworkScannerCacheService networkScannerCacheService)
            : base(configurationService, ServiceConfigurationName, false)
        {
            _webServer = webServer;
            _backgroundJobService = backgroundJobService;
            _applianceVirtualDiskService = applianceVirtualDiskService;
            _provisioningPlanner = provisioningPlanner;
            _licenseSpaceProvider = licenseSpaceProvider;

            // The scanner service is captured only by this handler, so caching stops on the first
            // MarkFtbuConfigured call of this instance.
            this.FtbuConfigured += (sender, args) => networkScannerCacheService.StopCaching();

            // Starts false for every new instance. Callers set it through the public setter.
            this.IsHostRebootRequired = false;
        }

        public event EventHandler FtbuConfigured;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "It's ok")]
        public Uri FtbuBaseServiceAddress
        {
            get
            {
                // SingleOrDefault throws if two endpoints share the name. EnableFtbuWeb removes
                // any existing one before it adds a new one, so this service keeps at most one.
                WebHostConfiguration ftbuEndpointConfiguration = _webServer.Configuration.SecondaryEndpoints.SingleOrDefault(ep => ep.Name == FtbuWebEndpointName);
                if (ftbuEndpointConfiguration == null)
                {
                    _logger.Debug("Can not find endpoint for FTBU");
                    // With no endpoint registered, the address uses the same default virtual path
                    // that EnableFtbuWeb registers, so callers get a usable address either way.
                    return new Uri(_webServer.Configuration.ServiceBaseAddress, _defaultFtbuVirtualPath);
                }

                return new Uri(_webServer.Configuration.ServiceBaseAddress, ftbuEndpointConfiguration.VirtualPath);
            }
        }

        public bool IsHostRebootRequired { get; set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "It's ok")]
        public override FtbuConfiguration ReadConfiguration()
        {
            var ret = base.ReadConfiguration();
            // Only an empty StartUrl is filled in. Once it is written, later reads return the
            // stored value, including the marker set by MarkFtbuConfiguredInRestoreMode.
            if (string.IsNullOrEmpty(ret.StartUrl))
            {
                var ftbuBaseUri = this.FtbuBaseServiceAddress;
                UriBuilder ub = new UriBuilder(ftbuBaseUri);
                ub.Host = "localhost";

                ret.StartUrl = new Uri(ub.Uri, FtbuFirstStepRelativeUrl).ToString();
                // Persisting the computed URL means the endpoint lookup runs only on the first
                // read that finds it empty.
                WriteConfiguration(ret);
            }

            return ret;
        }

        public void AcceptEula()
        {
            // Uses ReadConfiguration rather than CurrentConfiguration, so the start URL default is
            // also filled and saved as part of this write.
            var configuration = this.ReadConfiguration();
            configuration.EulaAccepted = true;
            this.WriteConfiguration(configuration);
        }

        public void MarkFtbuConfigured()
        {
            var configuration = this.ReadConfiguration();
            configuration.FtbuConfigured = true;
            this.WriteConfiguration(configuration);

            // Raised after the write, so handlers run once the configured flag is already
            // persisted.
            this.OnFtbuConfigured(EventArgs.Empty);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "FtbuConfiguredInRestoreMode", Justification = "It's ok!")]
        public void MarkFtbuConfiguredInRestoreMode()
        {
            _logger.Debug("Set Ftbu configuration start url: FtbuConfiguredInRestoreMode");

            var configuration = this.ReadConfiguration();
            // StartUrl now holds a fixed marker string instead of a URL. Because it is non-empty,
            // ReadConfiguration will not regenerate it.
            configuration.StartUrl = "FtbuConfiguredInRestoreMode";
            this.WriteConfiguration(configuration);
        }

        public override void Initialize()
        {
            base.Initialize();

            // Runs after base initialization because it reads CurrentConfiguration.
            this.StartConfigurationJobIfNeeded();
        }

        public void ForceBasicFtbuSetup(BasicFtbuSetupRequest ftbuSetupRequest)
        {
            // Resetting the stored status to NotStarted makes GetAggregatedBasicFtbuSetupJobStatus
            // report the new live job instead of a stale stored result.
            ResetBasicFtbuJobStatus();

            // The new id replaces any earlier one, so a previously pushed job is no longer tracked
            // here.
            _basicFtbuSetupJobId = _backgroundJobService.PushJobToStart(ftbuSetupRequest).Id;
        }

        public JobStatus ReadFtbuSetupJobStatus()
        {
            // Returns only the persisted status and never asks the background job provider, unlike
            // GetBasicFtbuSetupJobState.
            FtbuConfiguration ftbuConfiguration = this.CurrentConfiguration;

            return ftbuConfiguration.SetupJobStatus;
        }

        public BasicFtbuSetupJobState GetBasicFtbuSetupJobState()
        {
            JobStatus jobStatus = this.GetAggregatedBasicFtbuSetupJobStatus();
            var backgroundJobInfo = this.GetBasicFtbuSetupJobInfo();

            return new BasicFtbuSetupJobState
            {
                Status = jobStatus,
                Phase = backgroundJobInfo != null ? backgroundJobInfo.Phase : string.Empty
            };
        }

        public void EnableFtbuWeb(string physicalPath)
        {
            _logger.Debug("Trying to enable endpoint '{0}' at path '{1}'", FtbuWebEndpointName, physicalPath);

            WebServerConfiguration webServerConfiguration = _webServer.Configuration;

            WebHostConfiguration ftbuWebHostConfiguration = webServerConfiguration.SecondaryEndpoints.SingleOrDefault(ep => ep.Name == FtbuWebEndpointName);
            if (ftbuWebHostConfiguration != null)
            {
                _logger.Debug("Endpoint '{0}' is already enabled", FtbuWebEndpointName);

                // Paths are compared case-insensitively. A match leaves the web server
                // configuration untouched.
                if (string.Equals(ftbuWebHostConfiguration.PhysicalPath, physicalPath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Debug("Endpoint '{0}' is already using path '{1}'. Re-configuration is not required", FtbuWebEndpointName, physicalPath);
                    return;
                }

                _logger.Debug("Endpoint '{0}' is using path '{1}' and should be using '{2}'. Endpoint has to be re-enabled ...", FtbuWebEndpointName, ftbuWebHostConfiguration.PhysicalPath, physicalPath);
                // DisableFtbuWeb writes the configuration back without the old endpoint. The
                // configuration is then read again so the new endpoint is added to that result.
                DisableFtbuWeb();

                // Take new values
                webServerConfiguration = _webServer.Configuration;
            }

            // The new endpoint always uses the default virtual path, with authentication off and
            // directory listing on.
            webServerConfiguration.SecondaryEndpoints.Add(GetFtbuWebHostConfiguration(physicalPath));
            // The modified configuration is assigned back to the web server as a whole.
            _webServer.Configuration = webServerConfiguration;

            _logger.Debug("Endpoint '{0}' enabled successfully", FtbuWebEndpointName);
        }

        public void DisableFtbuWeb()
        {
            _logger.Debug("Trying to disable endpoint '{0}'", FtbuWebEndpointName);

            WebServerConfiguration webServerConfiguration = _webServer.Configuration;

            WebHostConfiguration existingFtbuWebHostConfiguration = webServerConfiguration.SecondaryEndpoints.SingleOrDefault(se => se.Name == FtbuWebEndpointName);
            if (existingFtbuWebHostConfiguration == null)
            {
                _logger.Debug("Can not detect endpoint '{0}'. Nothing to disable", FtbuWebEndpointName);
                return;
            }

            // Removes only the one endpoint matched by name and leaves other secondary endpoints
            // as they are.
            webServerConfiguration.SecondaryEndpoints.Remove(existingFtbuWebHostConfiguration);
            _webServer.Configuration = webServerConfiguration;
            _logger.Debug("Endpoint '{0}' disabled successfully", FtbuWebEndpointName);
        }

        public ApplianceVolumeTypes GetExistingVolumeTypes()
        {
            // Starts with no flags set. Each of the four volume types is queried separately and
            // its flag is ORed in when any volume exists. Example: boot and repository volumes
            // present gives BootVolume | Repository.
            ApplianceVolumeTypes retVal = 0;

            if (this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.BootVolume).Any())
            {
                retVal |= ApplianceVolumeTypes.BootVolume;
            }

            if (this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.RestoreVolume).Any())
            {
                retVal |= ApplianceVolumeTypes.RestoreVolume;
            }

            if (this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.Repository).Any())
            {
                retVal |= ApplianceVolumeTypes.Repository;
            }

            if (this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.VirtualStandby).Any())
            {
                retVal |= ApplianceVolumeTypes.VirtualStandby;
            }

            return retVal;
        }

        public FtbuExecutionModeDetails GetFtbuExecutionModeDetails()
        {
            bool isRepositoryDetected = this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.Repository).Any();
            bool isVirtualStandbyDetected = this._applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.VirtualStandby).Any();

            var ftbuExecutionDetails = new FtbuExecutionModeDetails
            {
                IsRepositoryVolumeDetected = isRepositoryDetected,
                IsVirtualStandbyVolumeDetected = isVirtualStandbyDetected
            };

            // A stored mode other than NotSet wins even if the detected volumes disagree.
            var ftbuMode = this.CurrentConfiguration.FtbuMode;
            if (ftbuMode == FtbuMode.NotSet)
            {
                // Only an unset mode is derived: a detected repository volume gives HighCapacity,
                // otherwise Standard.
                ftbuMode = isRepositoryDetected ? FtbuMode.HighCapacity : FtbuMode.Standard;
            }

            ftbuExecutionDetails.FtbuMode = ftbuMode;

            return ftbuExecutionDetails;
        }

        public ProvisioningPlan GetDefaultProvisioningPlan()
        {
            ProvisioningPlanParametersBase provisioningPlanParameters = null;

            if (ApplianceModelConfiguration.IsPhysicalAppliance)
            {
                provisioningPlanParameters = new PhysicalApplianceProvisioningPlanParameters()
                {
                    EnableExceptions = false,
                    RepositoryRequest = new RepositoryCreationOrExtendRequest()
                };
            }

            // Checked after the physical case, so if both flags are set the virtual parameters are
            // the ones used.
            if (ApplianceModelConfiguration.IsVirtualAppliance)
            {
                provisioningPlanParameters = new VirtualApplianceProvisioningPlanParameters()
                {
                    EnableExceptions = false,
                    RepositoryRequest = new RepositoryCreationOrExtendRequest()
                };
            }

            return GetProvisioningPlanInternal(provisioningPlanParameters);
        }

        public ProvisioningPlan GetCustomProvisioningPlan(ProvisioningPlanRequest request)
        {
            ProvisioningPlanParametersBase provisioningPlanParameters = null;

            // On a physical appliance the request's content is not used; the parameters match the
            // default plan.
            if (ApplianceModelConfiguration.IsPhysicalAppliance)
            {
                provisioningPlanParameters = new PhysicalApplianceProvisioningPlanParameters()
                {
                    EnableExceptions = false,
                    RepositoryRequest = new RepositoryCreationOrExtendRequest()
                };
            }

            if (ApplianceModelConfiguration.IsVirtualAppliance)
            {
                VirtualApplianceProvisioningPlanRequest virtualPlanParameters = request as VirtualApplianceProvisioningPlanRequest;
                if (virtualPlanParameters == null)
                {
                    // A virtual appliance needs the virtual request type to supply
                    // TargetStorageLocationId; any other request type, including null, throws
                    // here.
                    throw new InvalidOperationException(ApplianceLocalization.InvalidProvisioningPlanRequest);
                }

                provisioningPlanParameters = new VirtualApplianceProvisioningPlanParameters()
                {
                    EnableExceptions = false,
                    RepositoryRequest = new RepositoryCreationOrExtendRequest(),
                    TargetStorageLocationId = virtualPlanParameters.TargetStorageLocationId
                };
            }

            return GetProvisioningPlanInternal(provisioningPlanParameters);
        }

        public System.Collections.Generic.IEnumerable<Common.Contracts.Appliance.Provisioning.ProvisioningVolumeBase> GetProvisioningVolumesConfiguration(ApplianceVolumeTypes volumeType)
        {
            // Passes the query straight to the virtual disk service with no filtering.
            return this._applianceVirtualDiskService.GetProvisioningVolumes(volumeType);
        }

        /// <summary>
        /// Configuration changes cause no side effect here; each public method acts directly when
        /// it writes.
        /// </summary>
        protected override void ApplyConfiguration(FtbuConfiguration oldConfiguration, FtbuConfiguration newConfiguration)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private JobStatus GetCurrentBasicFtbuJobStatus()
        {
            BackgroundJobInfo backgroundJobInfo = GetBasicFtbuSetupJobInfo();
            if (backgroundJobInfo == null)
            {
                // Unknown covers both the case where no job has been pushed by this instance and
                // the case where the provider has no info for the id.
                return JobStatus.Unknown;
            }

            return backgroundJobInfo.Status;
        }

        private BackgroundJobInfo GetBasicFtbuSetupJobInfo()
        {
            if (_basicFtbuSetupJobId == Guid.Empty)
            {
                return null;
            }

            // The summary is not requested; only Status and Phase are read from the result.
            BackgroundJobInfo retVal = this._backgroundJobService.BackgroundJobsProvider.GetInfoById(this._basicFtbuSetupJobId, withSummary: false);
            return retVal;
        }

        private JobStatus GetAggregatedBasicFtbuSetupJobStatus()
        {
            JobStatus status;
            JobStatus jobStatus = this.CurrentConfiguration.SetupJobStatus;
            // Any stored status other than Unknown or NotStarted is reported as stored. The
            // live job is asked only while the stored status is Unknown or NotStarted.
            if (jobStatus != JobStatus.Unknown && jobStatus != JobStatus.NotStarted)
            {
                status = jobStatus;
            }
            else
            {
                status = GetCurrentBasicFtbuJobStatus();
            }

            return status;
        }

        private void ResetBasicFtbuJobStatus()
        {
            FtbuConfiguration ftbuConfiguration = this.CurrentConfiguration;
            // Uses CurrentConfiguration, so the start URL default is not applied by this write.
            ftbuConfiguration.SetupJobStatus = JobStatus.NotStarted;
            this.WriteConfiguration(ftbuConfiguration);
        }

        private void StartConfigurationJobIfNeeded()
        {
            // With no stored request nothing is pushed and the job id stays Guid.Empty, so the
            // live status reads as Unknown.
            BasicFtbuSetupRequest ftbuSetupRequest = this.CurrentConfiguration.BasicFtbuSetupRequest;

            if (ftbuSetupRequest != null)
            {
                // The request is pushed again on every Initialize while it stays in the
                // configuration. Its job id is recorded, so GetBasicFtbuSetupJobState can
                // report this job's live phase or status.
                _basicFtbuSetupJobId = this._backgroundJobService.PushJobToStart(ftbuSetupRequest).Id;
            }
        }

        private void OnFtbuConfigured(EventArgs args)
        {
            if (FtbuConfigured != null)
            {
                // The constructor always subscribes a handler, so for this class the event has at
                // least one listener.
                FtbuConfigured(this, args);
            }
        }

        private static WebHostConfiguration GetFtbuWebHostConfiguration(string ftbuWebPhysicalPath)
        {
            // Every endpoint built here has the fixed name that the lookups in this class search
            // for.
            var newFtbuWebHostConfiguration = new WebHostConfiguration()
            {
                Name = FtbuWebEndpointName,
                DisableDirectoryListing = false,
                PhysicalPath = ftbuWebPhysicalPath,
                RequireAuthentication = false,
                VirtualPath = _defaultFtbuVirtualPath
            };

            return newFtbuWebHostConfiguration;
        }

        private ProvisioningPlan GetProvisioningPlanInternal(ProvisioningPlanParametersBase parameters)
        {
            var result = new ProvisioningPlan();

            // Only a few values of the planner's result are copied into the returned plan.
            var provisioningPlan = _provisioningPlanner.GenerateProvisioningPlan(parameters);

            // If the planner plans no disk under the "VM" key, VirtualStandbyMaxSize keeps its
            // default value.
            if (provisioningPlan.VirtualDisksToBeCreated.ContainsKey("VM"))
            {
                result.VirtualStandbyMaxSize = provisioningPlan.VirtualDisksToBeCreated["VM"].DiskSize;
            }

            // If the planner plans no disk under the "REPO" key, RepositoryMinSize keeps its
            // default value.
            if (provisioningPlan.VirtualDisksToBeCreated.ContainsKey("REPO"))
            {
                result.RepositoryMinSize = provisioningPlan.VirtualDisksToBeCreated["REPO"].DiskSize;
            }

            // ulong.MaxValue is the only unused-licensed-space value that leaves the repository
            // size unfixed; any other amount sets the flag to true.
            result.IsRepositorySizeFixed = _licenseSpaceProvider.GetUnusedLicensedSpace() != ulong.MaxValue;
            result.ApplianceDiskSizeLimitInBytes = provisioningPlan.ApplianceDiskSizeLimitInBytes;
            result.MaxAvailableForRepositoryAndVirtualStandby = provisioningPlan.MaxAvailableForRepositoryAndVirtualStandby;

            return result;
        }
    }
}
