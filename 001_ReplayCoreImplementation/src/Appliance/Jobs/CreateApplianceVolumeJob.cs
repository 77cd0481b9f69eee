/*
 * Runs as a cancelable child background job that provisions a new appliance virtual disk and fills
 * it with content. For repository volumes it first enforces the repository count limit and name
 * uniqueness, then settles the disk name and repository name. For Windows Backup volumes it
 * refuses to create a second one. It then checks for cancellation, creates the disk, builds a
 * content action for that disk through the factory and runs it. A Warning result rolls the action
 * back and deletes the disk; any other result raises a disk-created event, and an Error result
 * then fails the job while keeping the disk.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Events;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.CreateApplianceVolume, IsCancelable = true, JobKind = BackgroundJobKind.Default, JobProgressUnitName = "none")]
    public sealed class CreateApplianceVolumeJob : ChildBackgroundJob, ICreateApplianceVolumeJob
    {
        public CreateApplianceVolumeJob(CreateApplianceVolumeJobRequest request)
            : base(request)
        {
            // This summary uses the localized volume type; InitializeJobInternal later replaces it
            // with a different message formatted with the raw enum value.
            Summary = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.CreateApplianceVolumeJobSummary, 
                request.ContentParameters.ApplianceVolumeType.ToLocalizedString());
        }

        /// <summary>
        /// These dependencies are settable properties, so they cannot hold values while the
        /// constructor runs, which is why the constructor reads only the request.
        /// </summary>
        [ExternalDependency]
        public IVirtualDiskContentActionFactory VirtualDiskContentActionFactory { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IVersionLimitationManager VersionLimitationManager { get; set; }

        [ExternalDependency]
        public IApplianceVirtualDiskService ApplianceVirtualDiskService { get; set; }

        [ExternalDependency]
        public IApplianceEventGenerator ApplianceEventGenerator { get; set; }

        /// <summary>
        /// Casts the base request back to the type the constructor received, giving typed access to
        /// ContentParameters and CreationParameters.
        /// </summary>
        public new CreateApplianceVolumeJobRequest Request
        {
            get { return (CreateApplianceVolumeJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get
            {
                // Hands CreateVolumeTask to the base class as the job's work.
                return CreateVolumeTask;
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(ApplianceLocalization.Culture, 
                ApplianceLocalization.CreatingApplianceVolumeOfType, Request.ContentParameters.ApplianceVolumeType);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", 
            Justification = "The consequence of Core architectural structure")]
        private void CreateVolumeTask()
        {
            if (Request.ContentParameters.ApplianceVolumeType == ApplianceVolumeTypes.Repository)
            {
                // The as-cast yields null when the parameters are not RepositoryContentParameters;
                // both flags below are then false, so the volume is treated as a new repository
                // that is not replication-only.
                var repositoryContentParameters = Request.ContentParameters as RepositoryContentParameters;
                bool isRepositoryExist = repositoryContentParameters != null && !string.IsNullOrEmpty(repositoryContentParameters.RepositoryId);
                bool isReplicationOnly = repositoryContentParameters != null && repositoryContentParameters.IsReplicationOnly;

                if (!isRepositoryExist)
                {
                    // Replication-only repositories skip the count limit. For example, with a
                    // limit of 3 and 3 protection repositories already present, 3 >= 3 holds and
                    // the job throws before any disk is created.
                    if (!isReplicationOnly && VersionLimitationManager.VersionLimitation.RepositoriesLimitations.IsNumberOfAllowedRepositoriesLimited)
                    {
                        // The count comes from AllProtectionRepositories, while the name check
                        // below searches AllRepositories.
                        int allRepositoriesCount = RepositoriesProvider.AllProtectionRepositories.Count;
                        uint maxAllowedNumberOfRepositories = VersionLimitationManager.VersionLimitation.RepositoriesLimitations.NumberOfAllowedRepositories;
                        if (allRepositoriesCount >= maxAllowedNumberOfRepositories)
                        {
                            string startupMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.TooManyRepositoriesError, maxAllowedNumberOfRepositories);
                            throw new InvalidOperationException(startupMessage);
                        }
                    }

                    if (repositoryContentParameters != null && !string.IsNullOrEmpty(repositoryContentParameters.RepositoryName))
                    {
                        // The comparison ignores case, so a requested name "Repo1" clashes with an
                        // existing "REPO1".
                        if (RepositoriesProvider.AllRepositories.Any(repository => string.Equals(
                            repositoryContentParameters.RepositoryName, repository.Value.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Display message about repository with name that already exists
                            string startupMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.RepositoryNameIsNotUnique, repositoryContentParameters.RepositoryName);
                            throw new InvalidOperationException(startupMessage);
                        }
                    }
                }

                // If it is an EXISTING repository volume or the disk name is not specified then a default name should be used
                if (isRepositoryExist || string.IsNullOrEmpty(Request.CreationParameters.DiskName))
                {
                    // For an existing repository, any disk name supplied in the request is
                    // overwritten by the generated default.
                    Request.CreationParameters.DiskName = ApplianceVirtualDiskService.GenerateDefaultDiskName(Request.ContentParameters.ApplianceVolumeType);
                }

                // If it is EXISTING repository volume and name is not specified then just use it
                if (isRepositoryExist && string.IsNullOrEmpty(repositoryContentParameters.RepositoryName))
                {
                    // repositoryContentParameters cannot be null here, because isRepositoryExist
                    // requires it.
                    IDvmRepository repository = null;
                    // Guid.Parse throws a FormatException if RepositoryId is not a valid GUID
                    // string.
                    Guid repositoryId = Guid.Parse(repositoryContentParameters.RepositoryId);
                    // If the id is not among the DVM repositories, the repository takes the disk
                    // name generated above.
                    repositoryContentParameters.RepositoryName = RepositoriesProvider.DvmRepositories.TryGetValue(
                        repositoryId, out repository) ? repository.Name : Request.CreationParameters.DiskName;
                }
            }

            // Gives non-repository volumes a default disk name; for repository volumes the name
            // was already settled above.
            if (string.IsNullOrEmpty(Request.CreationParameters.DiskName))
            {
                Request.CreationParameters.DiskName = ApplianceVirtualDiskService.GenerateDefaultDiskName(Request.ContentParameters.ApplianceVolumeType);
            }

            if (Request.ContentParameters.ApplianceVolumeType == ApplianceVolumeTypes.WindowsBackup)
            {
                // SingleOrDefault throws if more than one Windows Backup volume already exists, so
                // that case also fails the job, with a different exception.
                var existingWindowsBackupVolume = ApplianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.WindowsBackup).SingleOrDefault();
                if (existingWindowsBackupVolume != null)
                {
                    Logger.Debug("An attempt to create more than one Windows Backup volumes has been detected");
                    string startupMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.OnlyOneWindowsBackupVolumeAllowed, existingWindowsBackupVolume.MountPoint);
                    throw new InvalidOperationException(startupMessage);
                }
            }

            // This is the last cancellation check before the disk exists; after this point the
            // token only reaches the content action.
            CancellationToken.ThrowIfCancellationRequested();

            // From here on, a failed step has to delete this disk, or it is left behind.
            var appliancePudInfo = ApplianceVirtualDiskService.CreateVirtualDisk(Request.CreationParameters);

            IVirtualDiskContentAction contentAction;
            try
            {
                contentAction = VirtualDiskContentActionFactory.CreateContentAction(appliancePudInfo.DiskNumber, Request.CreationParameters.DiskName,
                    Request.ContentParameters, CancellationToken);
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to create a content action for this provisioning operation");
                // The disk is deleted before the rethrow, and the bare throw keeps the original
                // exception and its stack trace.
                ApplianceVirtualDiskService.DeleteVirtualDisk(appliancePudInfo);
                throw;
            }

            var contentActionResult = contentAction.PerformAction();
            // A Warning result is the one case that triggers a rollback: the content action is
            // undone first, then the disk is deleted, and the result's exception is thrown.
            if (contentActionResult.ResultType == VirtualDiskContentActionResultType.Warning)
            {
                Logger.Warn("Content action failed. It is required to perform a rollback");
                contentAction.RollbackAction();
                ApplianceVirtualDiskService.DeleteVirtualDisk(appliancePudInfo);
                throw contentActionResult.ErrorException;
            }

            // This event is raised for every result that reaches this point, including Error, so
            // the disk is reported as created even when provisioning then fails.
            var eventMessage = SafeFormatter.Format(
                ApplianceLocalization.Culture,
                ApplianceLocalization.NewApplianceDiskCreatedEventMessage,
                Request.CreationParameters.DiskName);

            var details = new StorageHardwareInfoDetailsInfo
            {
                EventMessage = eventMessage
            };

            ApplianceEventGenerator.GenerateApplianceEvent(details);

            // On an Error result nothing is rolled back and the disk stays in place. The job fails
            // with a message that embeds the content action's exception message.
            if (contentActionResult.ResultType == VirtualDiskContentActionResultType.Error)
            {
                Logger.Warn("Content action was not successful and might cause potential inconsistency issues. " +
                    "Provisioning is not considered successful either");
                var exceptionMessage = SafeFormatter.Format(
                    ApplianceLocalization.Culture,
                    ApplianceLocalization.ProvisioningFailedWithInconsistentState,
                    contentActionResult.ErrorException.Message);
                throw new InvalidOperationException(exceptionMessage);
            }
        }
    }
}
