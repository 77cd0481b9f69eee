/*
 * Implements the shared request handling behind appliance repository and Windows Backup volume
 * provisioning. Create and expand requests are checked against repository type, edition limits,
 * unused licensed space, name uniqueness and a minimum volume size. Each passing request becomes a
 * single-volume StorageProvisioningJobRequest that is handed to the background job service, so the
 * volume itself is not created here. Capacity estimates combine a repository's current size,
 * unused licensed space and the physical space reported by derived classes. Derived classes also
 * supply the Windows Backup plan parameters and decide which partitions hold repositories.
 */
namespace Replay.Core.Implementation.Appliance
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Contracts.Appliance;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Implementation.Appliance;
    using Replay.Core.Contracts.Appliance;
    using Replay.Core.Contracts.Appliance.Jobs;
    using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Implementation.Appliance.Ftbu;
    using Replay.Core.Implementation.Appliance.Jobs;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;



    /// <summary>
    /// Encapsulates basic appliance service logic and logging.
    /// </summary>
    /// <typeparam name="TConfig"> Service configuration type </typeparam>
    public abstract class ApplianceServiceBase<TConfig> : ConfigurableService<TConfig>, IApplianceServiceBase
        where TConfig : class, new()
    {
        /// <summary>
        /// Relative mount point format with one placeholder and no drive letter. It is protected so
        /// derived classes can build the expected mount point entry passed to
        /// IsRepositoryPartition.
        /// </summary>
        protected const string ApplianceRepositoryMountPointTemplate = "DLDisks\\{0}\\disk";

        /// <summary>
        /// Lower bound on DiskSize for every volume checked by
        /// ValidateRepositoryVolumeCreationParameters, including expansion volumes and
        /// non-repository volumes, not only new repositories.
        /// </summary>
        private const ulong MinimalSupportedRepositoryVolumeSize = 0x1900000000; // 100 GiB

        /// <summary>
        /// Second folder marker excluded in IsRepositoryPartition's drive-root branch. Its
        /// lower-case "d" does not matter because that comparison ignores case.
        /// </summary>
        private const string OldRepoMountPointSuffix = "DLdisks\\DL_REP_";

        [SuppressMessage(
            "Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "It's OK")]
        protected static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();


        /// <summary>
        /// Initializes a new instance of the <see cref="ApplianceServiceBase{TConfig}"/> class.
        /// </summary>
        /// <param name="versionLimitationManager">
        /// A version limitation manager instance.
        /// </param>
        /// <param name="repositoriesProvider">
        /// A repository provider instance.
        /// </param>
        /// <param name="licenseSpaceProvider">
        /// A license space provider instance.
        /// </param>
        /// <param name="applianceVirtualDiskService">
        /// An appliance virtual disk service.
        /// </param>
        /// <param name="backgroundJobService">
        /// An instance of a background job service.
        /// </param>
        /// <param name="createApplianceVolumeJobRequestFactory">
        /// A factory instance for constructing CreateApplianceVolumeJobRequests.
        /// </param>
        /// <param name="provisioningPlanner">
        /// A provisioning planner instance
        /// </param>
        /// <param name="msftStorageMetadataService">
        /// A storage metadata service
        /// </param>
        /// <param name="configurationService">
        /// A configuration service.
        /// </param>
        /// <param name="configurationName">
        /// Name of the configuration service record to be persisted or null if not set.
        /// </param>
        /// <param name="persistDefaultConfiguration">
        /// If true the default configuration will be persisted
        /// </param>
        protected ApplianceServiceBase(
            IVersionLimitationManager versionLimitationManager, 
            IRepositoriesProvider repositoriesProvider, 
            ILicenseSpaceProvider licenseSpaceProvider, 
            IApplianceVirtualDiskService applianceVirtualDiskService, 
            IBackgroundJobService backgroundJobService,
            ICreateApplianceVolumeJobRequestFactory createApplianceVolumeJobRequestFactory, 
            IProvisioningPlanner provisioningPlanner,
            IMsftStorageMetadataService msftStorageMetadataService,
            IConfigurationService configurationService,
            string configurationName, 
            bool persistDefaultConfiguration = false)
            : base(configurationService, configurationName, persistDefaultConfiguration)
        {
            // Dependencies are stored once here; the private setters mean no other code in this
            // class hierarchy can swap them afterwards.
            this.VersionLimitationManager = versionLimitationManager;
            this.RepositoriesProvider = repositoriesProvider;
            this.LicenseSpaceProvider = licenseSpaceProvider;
            this.ApplianceVirtualDiskService = applianceVirtualDiskService;
            this.BackgroundJobService = backgroundJobService;
            this.CreateApplianceVolumeJobRequestFactory = createApplianceVolumeJobRequestFactory;
            this.ProvisioningPlanner = provisioningPlanner;
            this.MsftStorageMetadataService = msftStorageMetadataService;
        }


        /// <summary>
        /// Gets the version limitation manager instance.
        /// </summary>
        protected IVersionLimitationManager VersionLimitationManager { get; private set; }

        /// <summary>
        /// Gets the repositories provider.
        /// </summary>
        protected IRepositoriesProvider RepositoriesProvider { get; private set; }

        /// <summary>
        /// Gets the license space provider.
        /// </summary>
        protected ILicenseSpaceProvider LicenseSpaceProvider { get; private set; }

        /// <summary>
        /// Gets the appliance virtual disk service.
        /// </summary>
        protected IApplianceVirtualDiskService ApplianceVirtualDiskService { get; private set; }

        /// <summary>
        /// Gets the background job service.
        /// </summary>
        protected IBackgroundJobService BackgroundJobService { get; private set; }
        
        /// <summary>
        /// Gets the factory instance for constructing <see cref="CreateApplianceVolumeJobRequest"/>s.
        /// </summary>
        protected ICreateApplianceVolumeJobRequestFactory CreateApplianceVolumeJobRequestFactory { get; private set; }

        /// <summary>
        /// Gets the provisioning planner instance.
        /// </summary>
        protected IProvisioningPlanner ProvisioningPlanner { get; private set; }

        /// <summary>
        /// Gets the storage metadata service.
        /// </summary>
        protected IMsftStorageMetadataService MsftStorageMetadataService { get; private set; }


        /// <summary>
        /// Validates a request for a new repository and queues a provisioning job for it; it
        /// returns before the volume exists, and every rejection is thrown rather than returned.
        /// </summary>
        public void CreateApplianceRepository(CreateApplianceRepositoryRequest request)
        {
            // Only Dvm repositories can be created through this path; any other type is rejected
            // before any limit is checked.
            if (request.RepositoryType != RepositoryType.Dvm)
            {
                var errorMessage = SafeFormatter.Format(
                    ApplianceLocalization.Culture, 
                    ApplianceLocalization.RepositoryTypeIsNotSupported,
                    request.RepositoryType.ToLocalizedString());
                throw new InvalidOperationException(errorMessage);
            }

            // Replication-only repositories are exempt from the repository count limit, and so is
            // every request when the edition does not limit the count.
            if (!request.IsReplicationOnly && VersionLimitationManager.VersionLimitation.RepositoriesLimitations.IsNumberOfAllowedRepositoriesLimited)
            {
                // The count covers non-replication-only Dvm repositories plus every O3EPhantom
                // repository. For example, one regular Dvm repository, one replication-only Dvm
                // repository and one phantom give 2.
                var numberOfRepositories = RepositoriesProvider.DvmRepositories.Count(r => !r.Value.IsReplicationOnly) + RepositoriesProvider.O3EPhantomRepositories.Count;
                uint allowedNumberOfRepositories = VersionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories;
                // The check uses >=, so the new repository must keep the total within the limit.
                // With an allowed number of 2 and an existing count of 2, creation is refused.
                if (numberOfRepositories >= allowedNumberOfRepositories)
                {
                    var errroMessage = SafeFormatter.Format(
                        ApplianceLocalization.Culture, 
                        ApplianceLocalization.TooManyRepositoriesError, 
                        allowedNumberOfRepositories);
                    throw new InvalidOperationException(errroMessage);
                }
            }
            
            // A null RepositoryId marks this volume as a new repository. The name is carried so
            // ValidateRepositoryVolumeCreationParameters can enforce uniqueness.
            var repositoryCreationRequest = new CreateApplianceVolumeJobRequest
            {
                CreationParameters = request.VirtualDiskCreationParameters, 
                ContentParameters = new RepositoryContentParameters
                {
                    RepositoryId = null, 
                    RepositoryName = request.RepositoryName, 
                    IsReplicationOnly = request.IsReplicationOnly
                }
            };

            // Validation runs before the job is queued, so a rejected request never reaches the
            // background job service.
            ValidateRepositoryVolumeCreationParameters(repositoryCreationRequest);

            // The job holds exactly one volume request; the repository is created when the
            // background job runs, not when this method returns.
            var jobRequest = new StorageProvisioningJobRequest
                                      {
                                          CreateApplianceVolumeRequests = new CreateApplianceVolumeJobRequestCollection 
                                                                           {
                                                                               repositoryCreationRequest
                                                                           }
                                      };
            this.BackgroundJobService.PushJobToStart(jobRequest);
        }

        /// <summary>
        /// Queues a job that adds a volume to an existing Dvm repository, and it is virtual so
        /// derived services can replace it.
        /// </summary>
        public virtual void ExpandApplianceRepository(ExpandApplianceRepositoryRequest request)
        {
            // Throws when the identifier is null, unparseable or unknown, so the steps below
            // always have a repository.
            var repo = GetRepositoryById(request.RepositoryId);

            // The existing RepositoryId identifies the target repository. A null name skips the
            // uniqueness check, and the repository's own replication-only flag decides whether
            // licensed space is checked.
            var repositoryExpandRequest = new CreateApplianceVolumeJobRequest
                                       {
                                           CreationParameters = request.VirtualDiskCreationParameters, 
                                           ContentParameters = new RepositoryContentParameters
                                               {
                                                   RepositoryId = request.RepositoryId, 
                                                   RepositoryName = null, 
                                                   IsReplicationOnly = repo.IsReplicationOnly
                                               }
                                       };

            // The minimum volume size applies to the added volume itself, not to the repository's
            // total after expansion.
            ValidateRepositoryVolumeCreationParameters(repositoryExpandRequest);

            var jobRequest = new StorageProvisioningJobRequest
            {
                CreateApplianceVolumeRequests = new CreateApplianceVolumeJobRequestCollection 
                                                                           {
                                                                               repositoryExpandRequest
                                                                           }
            };
            this.BackgroundJobService.PushJobToStart(jobRequest);
        }

        /// <summary>
        /// Used both for jobs built here and for job requests built elsewhere. A null or empty
        /// request throws before any volume is inspected.
        /// </summary>
        public void ValidateStorageProvisioningJobRequest(StorageProvisioningJobRequest request)
        {
            if (request == null || request.CreateApplianceVolumeRequests == null 
                                || !request.CreateApplianceVolumeRequests.Any())
            {
                throw new InvalidOperationException(ApplianceLocalization.StorageProvisioningJobRequestCannotBeEmpty);
            }

            // Every volume's disk parameters are validated; Dvm volumes also get the repository
            // checks for license, name and minimum size.
            foreach (CreateApplianceVolumeJobRequest createRequest in request.CreateApplianceVolumeRequests)
            {
                this.ApplianceVirtualDiskService.ValidateVirtualDiskCreationParameters(
                    createRequest.CreationParameters);

                if (createRequest.ContentParameters.ApplianceVolumeType == ApplianceVolumeTypes.Dvm)
                {
                    this.ValidateRepositoryVolumeCreationParameters(createRequest);
                }
            }
        }

        /// <summary>
        /// Builds a Windows Backup volume request from a provisioning plan, validates it and queues
        /// it as a background job.
        /// </summary>
        public void CreateWindowsBackupApplianceVolume()
        {
            var provisioningPlanParameters = CreateProvisioningPlanParametersForWindowsBackupVolume();

            Logger.Debug("Trying to create Windows Backup volume");

            // The parameters come from the abstract method below, so derived classes decide how
            // the plan is sized.
            var provisioningPlan = this.ProvisioningPlanner.GenerateProvisioningPlan(provisioningPlanParameters);

            // The plan is expected to contain an entry under the "WINBCK" key; this method reads
            // only that entry from VirtualDisksToBeCreated.
            var winBackupParams = provisioningPlan.VirtualDisksToBeCreated["WINBCK"];
            var createWinbckRequest = this.CreateApplianceVolumeJobRequestFactory.GetCreateApplianceVolumeJobRequest(
                "WINBCK", 
                null, 
                winBackupParams, 
                null);

            CreateApplianceVolumeJobRequestCollection createApplianceVolumeJobRequests =
                new CreateApplianceVolumeJobRequestCollection { createWinbckRequest };

            var jobRequest = new StorageProvisioningJobRequest
            {
                CreateApplianceVolumeRequests = createApplianceVolumeJobRequests
            };

            Logger.Debug(
                "Windows Backup volume estimated size: {0}", 
                ByteCount.Format(createWinbckRequest.CreationParameters.DiskSize));

            // Validated through the same path as externally supplied job requests before the job
            // is queued.
            ValidateStorageProvisioningJobRequest(jobRequest);

            this.BackgroundJobService.PushJobToStart(jobRequest);
        }

        /// <summary>
        /// Derived classes return the planner input used to size the Windows Backup volume.
        /// </summary>
        protected abstract ProvisioningPlanParametersBase CreateProvisioningPlanParametersForWindowsBackupVolume();

        /// <summary>
        /// Delegates to the license provider. ValidateRepositoryVolumeCreationParameters treats
        /// ulong.MaxValue from that provider as unlimited.
        /// </summary>
        public ulong GetUnusedRepositoryLicensedSpace()
        {
            return this.LicenseSpaceProvider.GetUnusedLicensedSpace();
        }

        /// <summary>
        /// Estimates the largest total size a new or expanded repository could reach. A non-empty
        /// RepositoryId that does not parse as a Guid throws, while an empty one means a new
        /// repository.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1506:AvoidExcessiveClassCoupling", 
            Justification = "Due to overall project design")]
        public ulong GetEstimatedRepositoryCapacity(EstimateRepositoryCapacityRequestBase request)
        {
            var repositoryGuid = System.Guid.Empty;
            // An identifier that parses to Guid.Empty leaves repositoryGuid empty and is treated
            // as a new repository, just like a missing identifier.
            if (!string.IsNullOrEmpty(request.RepositoryId) && !System.Guid.TryParse(request.RepositoryId, out repositoryGuid))
            {
                throw new InvalidOperationException(SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.InvalidRepositoryIdentifier,
                    request.RepositoryId));
            }

            ulong repositoryCurrentTotalSize = 0;
            var isReplicationOnly = request.IsReplicationOnly;
            IDvmRepository repository = null;
            // A non-empty Guid means expansion. O3EPhantom repositories are rejected, and an
            // unknown Dvm id throws RepositoryNotFound.
            if (repositoryGuid != System.Guid.Empty)
            {
                //Expansion

                if (request.RepositoryType == RepositoryType.O3EPhantom)
                {
                    var errorMessage = SafeFormatter.Format(
                        ApplianceLocalization.Culture,
                        ApplianceLocalization.RepositoryTypeIsNotSupported,
                        request.RepositoryType.ToLocalizedString());
                    throw new InvalidOperationException(errorMessage);
                }

                if (this.RepositoriesProvider.DvmRepositories.TryGetValue(repositoryGuid, out repository))
                {
                    // The current size is the sum of the Specification.Size of all the
                    // repository's file configurations, and it starts at zero for a new
                    // repository.
                    repositoryCurrentTotalSize = repository.Configuration.FileConfigurations.Aggregate(
                        (ulong)0,
                        (t, n) => t + n.Specification.Size);
                    // For expansion, the repository's own flag replaces the request's
                    // IsReplicationOnly, so the caller cannot change how limits apply.
                    isReplicationOnly = repository.IsReplicationOnly;
                }
                else
                {
                    throw new InvalidOperationException(ApplianceLocalization.RepositoryNotFound);
                }
            }

            // A size limit applies only when the edition limits repository size and the repository
            // is not replication-only. MaxRepositoriesSizeAllowed is then used only as a flag, so
            // a limit equal to ulong.MaxValue counts as unlimited.
            var repositoryMaxSizeAllowed = VersionLimitationManager.VersionLimitation.RepositoriesLimitations.IsRepositorySizeLimited &&
                                   !isReplicationOnly 
                               ? VersionLimitationManager.VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed
                               : ulong.MaxValue;

            // Derived classes compute the physical space. The repository argument is null for a
            // new repository.
            var physicallyAvailableSpaceOnStorageVolumes = GetPhysicallyAvailableSpaceForRepository(request, repository);
            // With no limit the estimate is the current size plus the physical space, or just the
            // physical space for a new repository.
            if (repositoryMaxSizeAllowed == ulong.MaxValue)
            {
                return repositoryGuid != Guid.Empty
                    ? repositoryCurrentTotalSize + physicallyAvailableSpaceOnStorageVolumes
                    : physicallyAvailableSpaceOnStorageVolumes;
            }

            // With a limit, licensed space also caps growth. For example, with 500 GiB current,
            // 200 GiB unused licensed space and 1000 GiB physical space, the estimate is 500 +
            // min(200, 1000) = 700 GiB.
            return repositoryCurrentTotalSize
                   +
                   Math.Min(
                       this.LicenseSpaceProvider.GetUnusedLicensedSpace(), physicallyAvailableSpaceOnStorageVolumes);
        }

        /// <summary>
        /// Returns only the additional space an existing repository could gain, without its current
        /// size. An unknown or invalid id throws through GetRepositoryById.
        /// </summary>
        public ulong GetEstimatedRepositoryExpandSize(EstimateRepositoryCapacityRequestBase request)
        {
            var repository = GetRepositoryById(request.RepositoryId);
            var isReplicationOnly = repository != null && repository.IsReplicationOnly;

            // Uses the same rule as the capacity estimate: replication-only repositories and
            // editions without a size limit are unlimited.
            var repositoryMaxSizeAllowed = VersionLimitationManager.VersionLimitation.RepositoriesLimitations.IsRepositorySizeLimited && !isReplicationOnly 
                               ? VersionLimitationManager.VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed
                               : ulong.MaxValue;

            var physicallyAvailableSpaceOnStorageVolumes = GetPhysicallyAvailableSpaceForRepository(request, repository);
            if (repositoryMaxSizeAllowed == ulong.MaxValue)
            {
                // Without a limit the growth is capped only by the physical space.
                return physicallyAvailableSpaceOnStorageVolumes;
            }

            // With a limit the growth is the smaller of unused licensed space and physical space.
            // For example, min(200 GiB, 1000 GiB) gives 200 GiB.
            return Math.Min(this.LicenseSpaceProvider.GetUnusedLicensedSpace(), physicallyAvailableSpaceOnStorageVolumes);
        }

        /// <summary>
        /// Derived classes report how much physical space storage volumes can offer the given
        /// repository, or a new one when repository is null.
        /// </summary>
        protected abstract ulong GetPhysicallyAvailableSpaceForRepository(EstimateRepositoryCapacityRequestBase estimateRepositoryCapacityRequest, IDvmRepository repository);

        /// <summary>
        /// Throws UnableToCreateApplianceVolumeException on the first rule broken. The license and
        /// name rules apply only to repository content, while the size and disk rules apply to
        /// every request.
        /// </summary>
        protected void ValidateRepositoryVolumeCreationParameters(CreateApplianceVolumeJobRequest request)
        {
            var repositoryContent = request.ContentParameters as RepositoryContentParameters;
            if (repositoryContent != null)
            {
                // Replication-only repositories skip the license check.
                if (!repositoryContent.IsReplicationOnly)
                {
                    var licenseSpace = this.LicenseSpaceProvider.GetUnusedLicensedSpace();
                    // ulong.MaxValue means licensed space is unlimited. Otherwise a disk larger
                    // than the unused licensed space is refused; a disk exactly equal to it
                    // passes.
                    if (licenseSpace != ulong.MaxValue && licenseSpace < request.CreationParameters.DiskSize)
                    {
                        var errorMessage = SafeFormatter.Format(
                            ApplianceLocalization.Culture, 
                            ApplianceLocalization.LicenseCapacityLimitReached, 
                            ByteCount.Format(request.CreationParameters.DiskSize), 
                            ByteCount.Format(licenseSpace));
                        throw new UnableToCreateApplianceVolumeException(errorMessage);
                    }
                }

                // Uniqueness is checked only when a name is given, so expansion requests, whose
                // name is null, skip it.
                if (!string.IsNullOrEmpty(repositoryContent.RepositoryName))
                {
                    // The comparison is case-insensitive and covers every repository in
                    // AllRepositories, so "Repo1" and "REPO1" clash.
                    var allReposWithTheSameName =
                        RepositoriesProvider.AllRepositories.Any(
                            r => string.Equals(repositoryContent.RepositoryName, r.Value.Name, StringComparison.OrdinalIgnoreCase));
                    if (allReposWithTheSameName)
                    {
                        var errorMessage = SafeFormatter.Format(
                            ApplianceLocalization.Culture, 
                            ApplianceLocalization.RepositoryNameIsNotUnique, 
                            repositoryContent.RepositoryName);
                        throw new UnableToCreateApplianceVolumeException(errorMessage);
                    }
                }
            }

            // The minimum size check runs after the content checks, so a license or name error is
            // reported before a size error.
            if (request.CreationParameters.DiskSize < MinimalSupportedRepositoryVolumeSize)
            {
                var errorMessage = SafeFormatter.Format(
                    ApplianceLocalization.Culture, 
                    ApplianceLocalization.RepositoryVolumeIsTooSmall, 
                    ByteCount.Format(request.CreationParameters.DiskSize), 
                    ByteCount.Format(MinimalSupportedRepositoryVolumeSize));
                throw new UnableToCreateApplianceVolumeException(errorMessage);
            }
            
            // The disk service's own validation runs last, after all repository-specific rules
            // have passed.
            this.ApplianceVirtualDiskService.ValidateVirtualDiskCreationParameters(request.CreationParameters);
        }

        /// <summary>
        /// Returns a Dvm repository, or throws the same RepositoryIsNotSpecified error whether the
        /// id is null, not a Guid or unknown.
        /// </summary>
        protected IDvmRepository GetRepositoryById(string repositoryId)
        {
            Guid repositoryGuidId;
            IDvmRepository dvmRepository;
            if (repositoryId == null || !Guid.TryParse(repositoryId, out repositoryGuidId)
                || !this.RepositoriesProvider.DvmRepositories.TryGetValue(repositoryGuidId, out dvmRepository))
            {
                throw new InvalidOperationException(ApplianceLocalization.RepositoryIsNotSpecified);
            }

            return dvmRepository;
        }

        /// <summary>
        /// Reports whether any of the partition's access paths leads to one of the repository
        /// paths. Every comparison ignores case.
        /// </summary>
        protected static bool IsRepositoryPartition(
            string expectedMountPointEntry,
            IList<string> repositoryPaths, 
            MsftPartitionSummary partition)
        {
            // Empty access paths are skipped, and trailing backslashes are trimmed so "D:\"
            // becomes "D:" and "D:\Mount\" becomes "D:\Mount".
            foreach (var accessPath in partition.AccessPaths.Where(ap => !string.IsNullOrEmpty(ap)).Select(ap => ap.TrimEnd(new [] {'\\'})))
            {
                // Paths longer than two characters are folder mount points, so any repository path
                // under them is enough.
                if (accessPath.Length > 2)
                {
                    if (repositoryPaths.Any(rdp => rdp.StartsWith(accessPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
                else
                {
                    // A two-character path such as "D:" is a drive root. It matches only a
                    // repository path that contains neither the expected mount point entry nor the
                    // old mount point marker, because those paths sit on volumes mounted below
                    // that drive. For example, "D:\Repo" matches "D:", but a path containing the
                    // expected mount point entry does not.
                    if (repositoryPaths.Any(rdp => rdp.StartsWith(accessPath, StringComparison.OrdinalIgnoreCase) 
                            && rdp.IndexOf(expectedMountPointEntry, StringComparison.OrdinalIgnoreCase) < 0
                            && rdp.IndexOf(OldRepoMountPointSuffix, StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        return true;
                    }
                }
            }

            // Also returned when the partition has no usable access paths or repositoryPaths is
            // empty.
            return false;
        }
    }
}
