/*
 * Mounts the volume images of one recovery point, local or cloud, as folders under one mount root
 * by running one child job per volume image. InitializeJobInternal resolves the recovery point
 * first. For cloud mount types it also opens a commands channel and reports the command's state
 * when the job ends. DisplayName, Summary and StartJobInternal all read that recovery point, so
 * initialization must run before them. StartJobInternal checks the repository, creates a fresh
 * folder for each image, starts the child jobs and, once all have finished, can share the root. On
 * cancellation, RollbackMountOperations dismounts what this job mounted and removes the folders it
 * created.
 */
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.Commands;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Mounts
{
    /// <summary>
    /// Background job for mounting recovery points
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.MountRecoveryPoint, IsCancelable = true,
        JobProgressUnitName = "percent")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "As expected")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    public class LocalMountRecoveryPointJob : ParentBackgroundJob, ILocalMountRecoveryPointJob
    {
        #region Private Members

        /// <summary>
        /// Set only in InitializeJobInternal, either as a local recovery point or as a cloud one.
        /// Every member that lists volume images dereferences it.
        /// </summary>
        private IRecoveryPoint _recoveryPoint;
        /// <summary>
        /// Created only for cloud mounts. It stays null otherwise, and UpdateCommandOnEndedHandler
        /// relies on that null to skip reporting.
        /// </summary>
        private ICommandsService _commandsServiceClient;

        private bool _isCloudMount;

        /// <summary>
        /// True only when StartJobInternal had to create Request.MountPoint itself. Rollback then
        /// deletes the whole root; otherwise it deletes just the per-volume folders.
        /// </summary>
        private bool _mountPointCreated;
        /// <summary>
        /// Each per-volume folder is recorded as soon as it is created, so rollback can match
        /// driver mounts against it and delete it.
        /// </summary>
        private readonly List<string> _createdMountFolders = new List<string>();
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalMountRecoveryPointJob" /> class.
        /// </summary>
        /// <param name="request">A request for a new local job instance.</param>
        public LocalMountRecoveryPointJob(
            LocalMountJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Gets or sets the mounting job specific parameters.
        /// </summary>
        /// <returns>
        /// The mounting job specific parameters.
        /// </returns>
        public new LocalMountJobRequest Request
        {
            // The cast holds because the only constructor takes a LocalMountJobRequest and passes
            // it to the base.
            get { return (LocalMountJobRequest)base.Request; }
        }

        /// <summary>
        /// Gets or sets the virtual disk driver service.
        /// </summary>
        [ExternalDependencyAttribute]
        public IVirtualDiskDriverService VirtualDiskDriverService { get; set; }

        /// <summary>
        /// Gets or sets the replay engine service.
        /// </summary>
        [ExternalDependencyAttribute]
        public IReplayEngineService ReplayEngineService { get; set; }

        /// <summary>
        /// Gets or sets the wmi wrapper factory.
        /// </summary>
        [ExternalDependencyAttribute]
        public IWmiWrapperFactory WmiWrapperFactory { get; set; }

        /// <summary>
        /// Recovery point provider
        /// </summary>
        [ExternalDependencyAttribute]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        /// <summary>
        /// Gets or sets a builder for background job instances.
        /// </summary>
        /// <returns>
        /// A builder for background job instances.
        /// </returns>
        [ExternalDependencyAttribute]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Local mount service dependency
        /// </summary>
        [ExternalDependencyAttribute]
        public ILocalMountService LocalMountService { get; set; }

        /// <summary>
        /// Cloud Certificate Service dependency
        /// </summary>
        [ExternalDependencyAttribute]
        public ICloudCertificateService CloudCertificateService { get; set; }

        /// <summary>
        /// Command Service Client dependency.
        /// </summary>
        [ExternalDependencyAttribute]
        public ICloudChannelFactory<ICommandsService> CommandsServiceChannelFactory { get; set; }

        /// <summary>
        /// Repositories provider
        /// </summary>
        [ExternalDependencyAttribute]
        public IRepositoriesProvider RepositoriesProvider { get; set; }


        /// <summary>
        /// Gets the current display name of the object.
        /// </summary>
        /// <returns>
        /// The display name.
        /// </returns>
        public string DisplayName
        {
            get
            {            
                // The volume display names are joined with "','". For example, volumes C: and D:
                // give "C:','D:", and the format string supplies the outer quotes. The agent name
                // comes from the first volume image, so a recovery point with no images throws
                // here.
                return SafeFormatter.Format(
                    MountsLocalization.Culture,
                    MountsLocalization.MountRecoveryPointDisplayName,
                    string.Join("','", GetVolumeImagesToMount().Select(x => x.VolumeDisplayName)),
                    _recoveryPoint.VolumeImages.First().AgentAssociation.AgentDisplayName,
                    _recoveryPoint.UtcCreateTimestamp.UtcToLocal().ToString(MountsLocalization.Culture),
                    WhiteLabelingService.WhiteLabelingInfo.CoreProductName);
            }
        }

        /// <summary>
        /// Gets the used volume images ids.
        /// </summary>
        /// <returns>
        /// The used volume images ids.
        /// </returns>
        public IEnumerable<string> UsedVolumeImagesIds
        {
            // Evaluated lazily, so each enumeration re-filters the recovery point's images against
            // the request.
            get { return GetVolumeImagesToMount().Select(vi => vi.Id); }
        }

        /// <summary>
        /// Gets the job delegate.
        /// </summary>
        /// <returns>
        /// The job delegate.
        /// </returns>
        protected override Action JobActionInternal
        {
            get
            {
                return StartJobInternal;
            }
        }

        /// <summary>
        /// Initializes the job internal.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // Three mount types count as cloud mounts. Every other type loads the recovery point
            // from the local provider.
            if (Request.MountType == MountType.CloudDriveLetter || Request.MountType == MountType.CloudMountPoint ||
                Request.MountType == MountType.CloudFolder)
            {
                _isCloudMount = true;
                InitializeCloudMount();
            }
            else
            {
                _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId);
            }

            // Runs after the recovery point is assigned, because DisplayName reads it.
            Summary = SafeFormatter.Format(
                MountsLocalization.Culture,
                MountsLocalization.Mount,
                DisplayName,
                Request.MountType.ToLocalizedString(),
                MessageAboutShare());
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Expected")]
        private void InitializeCloudMount()
        {
            // Subscribed before the channel exists. If channel creation throws, the handler still
            // runs when the job ends, sees a null client and returns.
            Ended += UpdateCommandOnEndedHandler;

            _commandsServiceClient =
                CommandsServiceChannelFactory.CreateChannel(CloudCertificateService.GetCloudCertificate(CancellationToken));
            // The command is marked in progress before the recovery point is fetched, so a failed
            // fetch below can be reported as failed against that same command.
            _commandsServiceClient.SetInProgress(Request.CommandId);
            try
            {
                // Only the first agent id is used. An empty AgentIds list throws here and goes
                // through the failure path below.
                var cloudRecoveryPoint = RecoveryPointsProvider.GetCloudRecoveryPoint(
                    Request.AgentIds.First(),
                    Request.RecoveryPointId,
                    isRootCloudRecoveryPoint: true);
                // The passphrase is set on the cloud recovery point before it becomes the job's
                // recovery point.
                cloudRecoveryPoint.SetEncryptionKeyPassphrase(Request.EncryptionKeyPassphrase);
                _recoveryPoint = cloudRecoveryPoint;
            }
            catch (Exception ex)
            {
                var failureReason = string.Format(CultureInfo.InvariantCulture, "Failed to create cloud recovery point");
                Logger.ErrorException(ex, failureReason);

                // An error while reporting the failure is logged and swallowed, so the original
                // exception is still the one rethrown.
                try
                {
                    _commandsServiceClient.SetFailed(Request.CommandId, failureReason);
                }
                catch (Exception ex1)
                {
                    var logMessage = string.Format(
                        CultureInfo.InvariantCulture, "Failed to set command as failed. Command Id: {0}",
                        Request.CommandId);
                    Logger.ErrorException(ex1, logMessage);
                }

                // A bare rethrow keeps the original stack trace, so job initialization fails with
                // the real cause.
                throw;            
            }
        }

        [SuppressMessage(
           "Microsoft.Design",
           "CA1031:DoNotCatchGeneralExceptionTypes",
           Justification = "Excpected")]
        private void UpdateCommandOnEndedHandler(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
        {
            // Local mounts and cloud mounts whose channel was never created report nothing.
            if (!_isCloudMount || _commandsServiceClient == null) return;

            try
            {
                switch (backgroundJobEventArgs.Info.Status)
                {
                    case JobStatus.Completed:
                        _commandsServiceClient.SetCompleted(Request.CommandId);
                        break;
                    case JobStatus.Failed:
                        _commandsServiceClient.SetFailed(
                            Request.CommandId,
                            backgroundJobEventArgs.Info.FailureReason.Message);
                        break;
                    case JobStatus.Canceled:
                        _commandsServiceClient.SetCancelled(Request.CommandId);
                        break;
                    default:
                        // Any other status reaches the catch below and is only logged. Exceptions
                        // never escape to whatever raises Ended.
                        throw new ArgumentOutOfRangeException(
                            "backgroundJobEventArgs",
                            backgroundJobEventArgs.Info.Status,
                            string.Format(CultureInfo.InvariantCulture, "Unexpected job status"));
                }
            }
            catch (Exception ex)
            {
                var logMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "Failed to update command on ended. Job status: '{0}', command id: '{1}'",
                    backgroundJobEventArgs.Info.Status,
                    Request.CommandId);
                Logger.ErrorException(ex, logMessage);
            }
        }

        private string MessageAboutShare()
        {
            // Only a null ShareName leaves the share note out of the summary. CreateNetworkShare,
            // by contrast, also skips an empty name.
            return Request.ShareName != null ? SafeFormatter.Format(MountsLocalization.Culture,MountsLocalization.Share) : string.Empty;
        }

        [SuppressMessage(
            "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Don't be afraid of little complexity.")]
        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "If the ctor throws Dispose won't get called anyway")]
        private void StartJobInternal()
        {
            // Runs before any folder is created, so a repository failure leaves nothing on disk to
            // roll back.
            VerifyRepositoryStatus();

            if (!Directory.Exists(Request.MountPoint))
            {
                Directory.CreateDirectory(Request.MountPoint);
                _mountPointCreated = true;
            }

            var volumeImagesToMount = GetVolumeImagesToMount().ToList();

            // Maps each volume image to its own subfolder name under the mount root, and is looked
            // up by image just below.
            var subdirectories = LocalMountService.GetSubdirectoriesForVolumeImagesToMount(volumeImagesToMount);

            foreach (var volumeImage in volumeImagesToMount)
            {
                CancellationToken.ThrowIfCancellationRequested();
                var mountPointFullPath = Path.Combine(Request.MountPoint, subdirectories[volumeImage]);
                // Any existing folder at that path is deleted with all its contents, so each
                // volume mounts into an empty folder.
                if (Directory.Exists(mountPointFullPath))
                {
                    Directory.Delete(mountPointFullPath, recursive: true);
                }

                Directory.CreateDirectory(mountPointFullPath);
                _createdMountFolders.Add(mountPointFullPath);

                // The child mounts into the full folder path passed as DriveLetter. Its driver
                // flags are derived from the same mount type.
                var request = new LocalMountVolumeImageJobRequest
                {
                    ParentBackgroundJob = this,
                    VolumeImage = volumeImage,
                    MountFlags = Request.MountType.ToMountFlags(),
                    DriveLetter = mountPointFullPath,
                    MountType = Request.MountType
                };

                var localMountJob = (ILocalMountVolumeImageJob) BackgroundJobInstanceBuilder.CreateJob(request);

                AddChildJob(localMountJob);
            }

            var tasks = new List<Task>();
            // Every child added above is a volume-image mount job, so the cast holds. Each job is
            // started in order and its task collected.
            foreach (ILocalMountVolumeImageJob job in ChildJobs)
            {
                CancellationToken.ThrowIfCancellationRequested();
                job.StartJob();

                tasks.Add(job.Task);
            }

            // The continuation runs once every child task has finished, whatever state each ended
            // in.
            Task.Factory.ContinueWhenAll(
                tasks.ToArray(),
                antecedents =>
                {
                    try
                    {
                        // Throws OperationCanceledException if the token is canceled while
                        // waiting. A child that faulted makes WaitAll throw instead, so no share
                        // is created.
                        Task.WaitAll(antecedents, CancellationToken);

                        if (!string.IsNullOrEmpty(Request.ShareName))
                        {
                            // The share is created only after all child mounts have finished, and
                            // it covers the root folder rather than each volume folder.
                            CreateNetworkShare();
                        }
                        // Checked again after sharing, so a cancel that arrives during share
                        // creation still rolls back the mounts.
                        CancellationToken.ThrowIfCancellationRequested();
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Debug("Mount operation has been canceled. Rollback mounts...");
                        // After rollback the exception is rethrown, so the continuation ends
                        // canceled and the job sees the cancellation.
                        RollbackMountOperations();
                        throw;
                    }
                }).Wait(CancellationToken);
        }

        private IEnumerable<IVolumeImage> GetVolumeImagesToMount()
        {
            //Request includes a list of volume image to mount
            if (Request.VolumeImagesToMount != null && Request.VolumeImagesToMount.Count > 0)
            {
                // Requested ids that are not in the recovery point are ignored, and duplicate ids
                // cannot repeat an image.
                return _recoveryPoint.VolumeImages.Where(vi => Request.VolumeImagesToMount.Contains(vi.Id));
            }

            return _recoveryPoint.VolumeImages;
        }

        [SuppressMessage(
            "Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes",
            Justification = "I think it's OK in this case")]
        private void CreateNetworkShare()
        {
            Logger.Debug("Sharing '{0}' as '{1}'", Request.MountPoint, Request.ShareName);
            // LocalMount later finds this share by matching the share path to the parent of its
            // own mount folder. Its NetworkShareName then becomes the share name plus the volume
            // folder name.
            var wmiShare = WmiWrapperFactory.Create();
            try
            {
                var description = SafeFormatter.Format(
                    MountsLocalization.Culture,
                    MountsLocalization.ShareDescription,
                    Request.MountType.ToLocalizedString());
                wmiShare.CreateShare(
                    Request.MountPoint,
                    Request.ShareName,
                    description,
                    Request.ShareAllowedGroup);
            }
            catch (Exception ex)
            {
                // Any WMI error is rethrown as an ApplicationException whose localized message
                // carries only the original message text.
                throw new ApplicationException(SafeFormatter.Format(MountsLocalization.Culture, MountsLocalization.CreateFailedWithError, ex.Message));
            }
        }

        private void RollbackMountOperations()
        {
            // Every driver mount is checked, and only those whose volume image belongs to this
            // recovery point and whose mount point is a folder this job created are dismounted;
            // mounts of the same recovery point made elsewhere stay.
            foreach (var mount in VirtualDiskDriverService.GetMounts(false))
            {
                // Null when the driver mount belongs to some other recovery point.
                var volumeImage = _recoveryPoint.VolumeImages.FirstOrDefault(vi => vi.Id == mount.VolumeImageId);
                // Trailing separators are trimmed on both sides, so a folder stored as "...\C"
                // matches a driver mount point reported as "...\C\".
                if (volumeImage != null && _createdMountFolders.Any(folder => string.Equals(
                        folder.TrimEnd('\\', '/'), mount.MountPoint.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                {
                    IRecoveryPoint recoveryPoint;
                    try
                    {
                        // The local provider is tried first. A recovery point it cannot find is
                        // loaded as a non-root cloud recovery point for the same agent.
                        recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(volumeImage.RecoveryPointId);
                    }
                    catch (RecoveryPointNotFoundException)
                    {
                        recoveryPoint = RecoveryPointsProvider.GetCloudRecoveryPoint(volumeImage.AgentId, volumeImage.RecoveryPointId, isRootCloudRecoveryPoint: false);
                    }
                    // A new LocalMount starts with a reference count of zero, so a single Dismount
                    // drops it to -1 and dismounts at once. That dismount also deletes the mount
                    // folder and any empty parents, and removes a share whose name matches the
                    // share found for the volume folder. No index map is passed, so none is
                    // released.
                    ILocalMount localMount = new LocalMount(mount, volumeImage, recoveryPoint, WmiWrapperFactory);
                    localMount.Dismount();
                }
            }

            // The mount root is removed only if this job created it; otherwise only the volume
            // folders this job created are removed, including folders of volumes that never mounted.
            if (_mountPointCreated && Directory.Exists(Request.MountPoint))
            {
                Directory.Delete(Request.MountPoint, recursive: true);
            }
            else
            {
                // LocalMount.Dismount may already have deleted some of these folders, so only the
                // ones that still exist are deleted.
                foreach (var folder in _createdMountFolders.Where(Directory.Exists))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
        }

        private void VerifyRepositoryStatus()
        {
            // The first volume image's repository stands for the whole recovery point. A recovery
            // point without images throws here.
            var repositoryInfo = _recoveryPoint.VolumeImages.First().RepositoryInfo;

            // Cloud storage repositories are not checked. All other repositories are looked up by
            // id and verify their recovery points file system.
            if (repositoryInfo.RepositoryType != Common.Contracts.Repositories.RepositoryType.CloudStorage)
            {
                var repository = RepositoriesProvider.AllRepositories[repositoryInfo.Id];
                repository.VerifyRecoveryPointsFileSystem();
            }
        }
    }
}
