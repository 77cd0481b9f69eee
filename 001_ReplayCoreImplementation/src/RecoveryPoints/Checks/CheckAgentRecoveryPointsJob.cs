/*
 * Checks one agent's recovery points as a parent background job that builds child check jobs and
 * runs them one after another. Initialization resolves the single agent, sets the summary text,
 * and ties a repository status handler to the job's Starting and Ended events, so that unmounting
 * the repository cancels the job while it runs. DoCheck loads the requested volume images, drops
 * those in the volatile registry and refuses backup-based snapshots. It then locks each chain and
 * creates up to four children (read/checksum, mount, orphaned, check disk) according to the
 * request's target flags. Each child is awaited in turn; a failure raises an event unless it came
 * from cancellation, cancels the unfinished children and is rethrown, and the locks are released
 * on every exit. Mount and check-disk children receive only images that pass a set of
 * compatibility predicates, and the rejected images are grouped by reason into one skipped event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TODO")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [Replay.Core.Implementation.BackgroundJobs.BackgroundJobStaticInfo(BackgroundJobType.CheckRecoveryPoints, IsCancelable = true, JobProgressUnitName = "percent")]
    public class CheckAgentRecoveryPointsJob : ParentBackgroundJob, ICheckAgentRecoveryPointsJob
    {
        public CheckAgentRecoveryPointsJob(CheckAgentRecoveryPointsJobRequest request)
            : base(request)
        {
        }

        public CheckAgentRecoveryPointsJobRequest Request
        {
            get
            {
                return (CheckAgentRecoveryPointsJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Returns the requested ids as given, including ids that DoCheck later drops because no
        /// image is found or the image is registered as volatile.
        /// </summary>
        public IEnumerable<string> UsedVolumeImagesIds { get { return Request.VolumeImagesIds; } }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobBuilder { get; set; }

        [ExternalDependency]
        public IAgentNameSelector AgentNameSelector { get; set; }

        [ExternalDependency]
        public IVolatileVolumeImagesRegistryService VolatileVolumeImagesRegistry { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        [ExternalDependency]
        public IFileSystemCompatibilityValidator FileSystemCompatibilityValidator { get; set; }

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        /// <summary>
        /// The base job runs DoCheck as its work.
        /// </summary>
        protected override Action JobActionInternal
        {
            get
            {
                return DoCheck;
            }
        }

        protected override void InitializeJobInternal()
        {
            // Single throws unless AgentIds holds exactly one entry, so a request for zero or
            // several agents fails here.
            _agentId = Request.AgentIds.Single();
            string agentName = AgentNameSelector.SelectAgentDisplayName(_agentId);
            // The repository is looked up once, and both handlers below capture this same
            // instance.
            IRepository repository = AgentsRecoveryPointsProvider.GetAgentRepository(_agentId);
            Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CheckingRecoveryPoints, agentName);
            // Subscribing on Starting and unsubscribing on Ended limits the unmount handler to the
            // time the job actually runs.
            Starting += (_, __) => repository.RepositoryStatusChanged += OnRepositoryOnRepositoryStatusChanged;
            Ended += (_, __) => repository.RepositoryStatusChanged -= OnRepositoryOnRepositoryStatusChanged;
        }

        private void DoCheck()
        {
            // Ids for which FindVolumeImage returns null are dropped without notice; for example,
            // five ids with one unknown give four images.
            _volumeImages = Request.VolumeImagesIds
                .Select(x => RecoveryPointsProvider.FindVolumeImage(x))
                .Where(x => x != null)
                .ToArray();

            // Images reported as registered by the volatile registry are removed before any lock
            // is taken or any child is built.
            _volumeImages = VolatileVolumeImagesRegistry.ExcludeRegistered(_volumeImages);

            // The cast requires every image to implement IVolumeImageInternal, or an
            // InvalidCastException results. A single backup-based snapshot rejects the whole
            // check, even if other images could be checked.
            if (_volumeImages.Any(volumeImage => ((IVolumeImageInternal)volumeImage).VolumeSnapshot is IBackupBasedVolumeSnapshot))
            {
                throw new NotSupportedException(RecoveryPointsLocalization.NotSupportedCheckingRps);
            }

            // Locks are gathered in a list so the finally block can release those already taken,
            // even if a later LockChain call throws.
            var locks = new List<IVolumeImageLock>();
            try
            {
                _volumeImages.ForEach(x => locks.Add(x.LockChain(VolumeImageLockPurposeFlags.Manual | VolumeImageLockPurposeFlags.IgnoreOperationBlock)));

                // Children are created only after every chain is locked, so they work on locked
                // images.
                CreateChildJobs();

                // Children run one at a time, in the order they were added; each is started and
                // waited for before the next begins.
                foreach (IChildBackgroundJob childJob in ChildJobs)
                {
                    childJob.StartJob();
                    try
                    {
                        childJob.Wait();
                    }
                    catch (Exception ex)
                    {
                        // The failure event is skipped only for an AggregateException whose
                        // flattened inner exceptions include an OperationCanceledException. Any
                        // other exception, including a bare OperationCanceledException, raises it.
                        AggregateException aggregateEx = ex as AggregateException;
                        if (aggregateEx == null ||
                            aggregateEx.Flatten().InnerExceptions.All(e => !(e is OperationCanceledException)))
                        {
                            NotifyCheckFailed(ex);
                        }
                        // Children that are not done are cancelled, and the rethrow keeps the
                        // original exception and stack trace for the caller.
                        ChildJobs.Where(x => !x.IsDone).ForEach(x => x.Cancel());
                        throw;
                    }
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so no chain stays locked after
                // the job ends.
                locks.ForEach(x => x.Dispose());
            }
        }

        /// <summary>
        /// The order of these calls fixes the order in which DoCheck runs the children.
        /// </summary>
        private void CreateChildJobs()
        {
            CreateAgentVolumeReadCheckJob();
            CreateAgentVolumeMountCheckJob();
            CreateAgentVolumeOrphanedCheckJob();
            CreateAgentVolumeCheckDiskJob();
        }

        private void CreateAgentVolumeReadCheckJob()
        {
            // A read child is created when either CheckRead or CheckChecksum is set.
            if ((Request.Targets & (RecoveryPointsCheckTargets.CheckRead | RecoveryPointsCheckTargets.CheckChecksum)) == 0)
            {
                return;
            }

            // With no images there is nothing to read. The skipped event is sent only for nightly
            // runs, and manual runs just omit the child.
            if (!_volumeImages.Any())
            {
                if (Request.IsNightlyJob)
                {
                    NotifyChildJobSkipped(BackgroundJobType.AgentVolumesReadCheck);
                }
                return;
            }

            // The read mode is always BySoftwareChecksum, and NullifyAbsentRecords follows the
            // NullifyAbsentBlocks flag.
            AgentVolumesReadCheckJobRequest jobRequest = new AgentVolumesReadCheckJobRequest
            {
                AgentIds = Request.AgentIds,
                Targets = Request.Targets.ToReadCheckTargets(),
                ReadCheckMode = ReadCheckMode.BySoftwareChecksum,
                NullifyAbsentRecords = Request.Targets.HasFlag(RecoveryPointsCheckTargets.NullifyAbsentBlocks),
                ParentBackgroundJob = this
            };
            jobRequest.VolumeImages.AddRange(_volumeImages);

            IAgentVolumesReadCheckJob agentVolumesReadCheckJob =
                BackgroundJobBuilder.CreateJob<IAgentVolumesReadCheckJob>(jobRequest);

            // Total work is computed before the child is added. The other children are added
            // without this call.
            agentVolumesReadCheckJob.CalculateTotalWork();
            AddChildJob(agentVolumesReadCheckJob);
        }

        private void CreateAgentVolumeMountCheckJob()
        {
            if (!Request.Targets.HasFlag(RecoveryPointsCheckTargets.MountVolume))
            {
                return;
            }

            // Maps each reason text to the images it rejected. The key later serves as the format
            // template in NotifyCheckSkippedForVolumes.
            var reasonSkippedVolumeImages = new Dictionary<string, List<IVolumeImage>>();

            // Each image is tested against these predicates until one fails, and that predicate's
            // key becomes the reason. Unlike check disk, mount also rejects images whose data
            // source is not a volume. Two equal localized texts would make this initializer throw
            // on the duplicate key.
            var reasonFunction = new Dictionary<string, Func<IVolumeImage, bool>>
            {
                { RecoveryPointsLocalization.NotSupportedDeduplication, IsVolumeDeduplicationCompatible },
                { RecoveryPointsLocalization.NotSupportedFileSystem, IsVolumeFileSystemCompatible },
                { RecoveryPointsLocalization.NotSupportedSingleInstanceStorage, IsSingleInstanceStorageCompatible },
                { RecoveryPointsLocalization.VolumeImageContainsDiskImage, IsVolumeDataSource },
                { RecoveryPointsLocalization.EncryptionKeyIsLocked, IsVolumeKeyUnlocked }
            };

            IEnumerable<IVolumeImage> mountVolumeImages = GetFilteredVolumeImages(_volumeImages, reasonFunction, reasonSkippedVolumeImages);

            // Nightly runs also skip images already flagged with a corrupt or checksum exception.
            // These drops are not reported in the skipped-volumes event.
            if (Request.IsNightlyJob)
            {
                mountVolumeImages = GetVolumeImagesWithoutFlags(mountVolumeImages,
                    new[] { RecoveryPointComponentStates.ContainsCorruptException, RecoveryPointComponentStates.ContainsChecksumException });
            }

            // One event lists all rejected images grouped by reason, sent before deciding whether
            // a mount child is still needed.
            if (reasonSkippedVolumeImages.Any())
            {
                NotifyCheckSkippedForVolumes(BackgroundJobType.AgentVolumesMountCheck.ToLocalizedString(
                  WhiteLabelingService.PlaceholdersReplacements), reasonSkippedVolumeImages);
            }

            if (!mountVolumeImages.Any())
            {
                if (Request.IsNightlyJob)
                {
                    NotifyChildJobSkipped(BackgroundJobType.AgentVolumesMountCheck);
                }
                return;
            }

            AgentVolumesMountCheckJobRequest jobRequest = new AgentVolumesMountCheckJobRequest
            {
                AgentIds = Request.AgentIds,
                ParentBackgroundJob = this
            };
            jobRequest.VolumeImages.AddRange(mountVolumeImages);

            IAgentVolumesCheckJob agentVolumesMountCheckJob = BackgroundJobBuilder.CreateJob<IAgentVolumesCheckJob>(jobRequest);
            AddChildJob(agentVolumesMountCheckJob);
        }

        private void CreateAgentVolumeCheckDiskJob()
        {
            // The check-disk child follows the same filter, report and skip steps as mount, with
            // its own predicates and state flags.
            if (!Request.Targets.HasFlag(RecoveryPointsCheckTargets.ExtendedCheckDisk))
            {
                return;
            }

            var reasonSkippedVolumeImages = new Dictionary<string, List<IVolumeImage>>();

            var reasonFunction = new Dictionary<string, Func<IVolumeImage, bool>>
            {
                { RecoveryPointsLocalization.NotSupportedDeduplication, IsVolumeDeduplicationCompatible },
                { RecoveryPointsLocalization.NotSupportedFileSystem, IsVolumeFileSystemCompatible },
                { RecoveryPointsLocalization.NotSupportedSingleInstanceStorage, IsSingleInstanceStorageCompatible },
                { RecoveryPointsLocalization.EncryptionKeyIsLocked, IsVolumeKeyUnlocked }
            };

            IEnumerable<IVolumeImage> checkDiskVolumeImages = GetFilteredVolumeImages(_volumeImages, reasonFunction, reasonSkippedVolumeImages);

            if (Request.IsNightlyJob)
            {
                // Nightly runs skip images that already record repairable or unrepairable
                // check-disk issues.
                checkDiskVolumeImages = GetVolumeImagesWithoutFlags(checkDiskVolumeImages,
                    new[] { RecoveryPointComponentStates.UnrepairableCheckDiskIssuesFound, RecoveryPointComponentStates.RepairableCheckDiskIssuesFound });
            }

            if (reasonSkippedVolumeImages.Any())
            {
                NotifyCheckSkippedForVolumes(BackgroundJobType.AgentVolumesCheckDisk.ToLocalizedString(
                  WhiteLabelingService.PlaceholdersReplacements), reasonSkippedVolumeImages);
            }

            if (!checkDiskVolumeImages.Any())
            {
                if (Request.IsNightlyJob)
                {
                    NotifyChildJobSkipped(BackgroundJobType.AgentVolumesCheckDisk);
                }

                return;
            }

            AgentVolumesCheckDiskJobRequest jobRequest = new AgentVolumesCheckDiskJobRequest
            {
                AgentIds = Request.AgentIds,
                ParentBackgroundJob = this
            };
            jobRequest.VolumeImages.AddRange(checkDiskVolumeImages);

            IAgentVolumesCheckJob agentVolumesCheckDiskJob = BackgroundJobBuilder.CreateJob<IAgentVolumesCheckJob>(jobRequest);
            AddChildJob(agentVolumesCheckDiskJob);
        }

        private void CreateAgentVolumeOrphanedCheckJob()
        {
            // The orphaned check does not use the filtered image list; it depends only on the
            // agent's recovery point count.
            if (!Request.Targets.HasFlag(RecoveryPointsCheckTargets.FindJunkVolumes))
            {
                return;
            }

            IAgentRecoveryPointsInfo info = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(_agentId, false);
            // With no recovery points there is nothing to scan, so no child is created, and the
            // skipped event goes out only for nightly runs.
            if (info.RecoveryPointCount == 0)
            {
                if (Request.IsNightlyJob)
                {
                    NotifyChildJobSkipped(BackgroundJobType.AgentVolumesOrphanedCheck);
                }
                return;
            }

            // DeleteOrphaned follows the DeleteJunkVolumes flag; without it the child is only
            // asked to find junk volumes.
            AgentVolumesOrphanedCheckJobRequest jobRequest = new AgentVolumesOrphanedCheckJobRequest
            {
                AgentIds = Request.AgentIds,
                ParentBackgroundJob = this,
                DeleteOrphaned = Request.Targets.HasFlag(RecoveryPointsCheckTargets.DeleteJunkVolumes)
            };

            IAgentVolumesCheckJob agentVolumesCheckOrphanedJob = BackgroundJobBuilder.CreateJob<IAgentVolumesCheckJob>(jobRequest);
            AddChildJob(agentVolumesCheckOrphanedJob);
        }

        /// <summary>
        /// Returns the images that pass every predicate and records each rejected image once, under
        /// the first reason it fails.
        /// </summary>
        private static IEnumerable<IVolumeImage> GetFilteredVolumeImages(IEnumerable<IVolumeImage> volumeImages,
          Dictionary<string, Func<IVolumeImage, bool>> reasonFunc, Dictionary<string, List<IVolumeImage>> reasonSkippedVolumeImages)
        {
            // ToList runs the filter at once, so the skip map is filled before callers inspect it.
            // A lazy query would leave the map empty at that check and add duplicates on every
            // later enumeration. For example, if image A passes and image B fails the file-system
            // test, the result is [A], and B sits under that reason key; B is not tested against
            // the later predicates.
            List<IVolumeImage> filteredVolumeImages = volumeImages.Where(vi =>
            {
                // Starts as true, so an empty predicate map keeps every image.
                bool isFiltered = true;
                foreach (KeyValuePair<string, Func<IVolumeImage, bool>> func in reasonFunc)
                {
                    isFiltered = func.Value(vi);
                    if (!isFiltered)
                    {
                        if (reasonSkippedVolumeImages.ContainsKey(func.Key))
                        {
                            reasonSkippedVolumeImages[func.Key].Add(vi);
                        }
                        else
                        {
                            reasonSkippedVolumeImages.Add(func.Key, new List<IVolumeImage> { vi });
                        }
                        break;
                    }
                }
                return isFiltered;
            }).ToList();
            return filteredVolumeImages;
        }

        private bool IsVolumeFileSystemCompatible(IVolumeImage volumeImage)
        {
            // The core summary metadata is fetched again for every image tested, in this method
            // and the two below.
            var coreSummaryMetadata = MetadataCacheService.GetCoreSummaryMetadata();
            return FileSystemCompatibilityValidator.IsVolumeFileSystemCompatible(volumeImage.VolumeMetadata, coreSummaryMetadata, volumeImage.Metadata);
        }

        private bool IsVolumeDeduplicationCompatible(IVolumeImage volumeImage)
        {
            var coreSummaryMetadata = MetadataCacheService.GetCoreSummaryMetadata();
            return FileSystemCompatibilityValidator.IsVolumeDeduplicationCompatible(volumeImage.VolumeMetadata, coreSummaryMetadata, volumeImage.Metadata);
        }

        private bool IsSingleInstanceStorageCompatible(IVolumeImage volumeImage)
        {
            var coreSummaryMetadata = MetadataCacheService.GetCoreSummaryMetadata();
            return FileSystemCompatibilityValidator.IsSingleInstanceStorageCompatible(volumeImage.VolumeMetadata, coreSummaryMetadata);
        }

        private bool IsVolumeKeyUnlocked(IVolumeImage volumeImage)
        {
            // An empty or whitespace key id counts as unencrypted and passes without asking the
            // key service.
            return string.IsNullOrWhiteSpace(volumeImage.EncryptionKeyId) || !EncryptionKeyService.GetKeyInfo(volumeImage.EncryptionKeyId).IsLocked;
        }

        private static bool IsVolumeDataSource(IVolumeImage volumeImage)
        {
            // Disk images fail here, so they are reported under the disk-image reason and never
            // mounted.
            return volumeImage.GetInfo().DataSourceType == DataSourceType.Volume;
        }

        private static IEnumerable<IVolumeImage> GetVolumeImagesWithoutFlags(IEnumerable<IVolumeImage> volumeImages, IEnumerable<RecoveryPointComponentStates> flags)
        {
            // An image is kept only if none of the given flags is set in its volume state; any one
            // of them excludes it.
            return volumeImages.Where(x => flags.All(y => !x.Header.VolumeImageComponents.VolumeState.HasFlag(y))).ToList();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "i need all")]
        private void OnRepositoryOnRepositoryStatusChanged(object sender,
            RepositoryStatusChangedEventArgs repositoryStatusChangedEventArgs)
        {
            // Status changes after the job has finished are ignored.
            if (IsDone)
            {
                return;
            }

            // Only a change to NotMounted cancels the job; every other status is ignored.
            if (repositoryStatusChangedEventArgs.NewStatus != RepositoryStatus.NotMounted)
            {
                return;
            }

            // Cancel errors are logged and swallowed so they do not propagate into the repository
            // code that raised the event.
            try
            {
                Cancel();
            }
            catch (Exception e)
            {
                Logger.WarnException(e, "Failed to cancel recovery points check job when repository is being unmounted");
            }
        }

        private void NotifyCheckFailed(Exception exception)
        {
            // The failed event carries both the agent id and this job's Id, with error details
            // built from the caught exception.
            RecoveryPointCheckEventDetailsInfo eventDetails =
              new RecoveryPointCheckEventDetailsInfo(_agentId, Id)
                {
                    ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(exception)
                };
            EventGenerator.GenerateEvent<RecoveryPointCheckFailedEvent, RecoveryPointCheckEventDetailsInfo>(eventDetails);
        }

        private void NotifyCheckSkippedForVolumes(string checkJobName, Dictionary<string, List<IVolumeImage>> reasonSkipedVolumeImages)
        {
            // VolumeNames formats each reason template with the comma-joined display names of its
            // images, then joins the groups with commas. Two volumes under one reason thus yield
            // that reason's text with "C:,D:" substituted.
            RecoveryPointCheckEventDetailsInfo eventDetails = new RecoveryPointCheckEventDetailsInfo(_agentId)
            {
                CheckJobName = checkJobName, VolumeNames = string.Join(",", reasonSkipedVolumeImages.Select(x => SafeFormatter.Format(RecoveryPointsLocalization.Culture, x.Key,
                string.Join(",", x.Value.Select(y => y.VolumeDisplayName)))))
            };
            EventGenerator.GenerateEvent<RecoveryPointCheckSkippedEvent, RecoveryPointCheckEventDetailsInfo>(eventDetails);
        }

        private void NotifyChildJobSkipped(BackgroundJobType jobType)
        {
            RecoveryPointCheckEventDetailsInfo eventDetails = new RecoveryPointCheckEventDetailsInfo(_agentId)
            {
                CheckJobName = jobType.ToLocalizedString(WhiteLabelingService.PlaceholdersReplacements)
            };
            EventGenerator.GenerateEvent<RecoveryPointChildCheckSkippedEvent, RecoveryPointCheckEventDetailsInfo>(eventDetails);
        }

        /// <summary>
        /// Set in InitializeJobInternal and read by the orphaned check and every notify method, so
        /// initialization must come first.
        /// </summary>
        private Guid _agentId;

        /// <summary>
        /// Set in DoCheck before CreateChildJobs; the child builders read it and would see null if
        /// called earlier.
        /// </summary>
        private IEnumerable<IVolumeImage> _volumeImages;
    }
}
