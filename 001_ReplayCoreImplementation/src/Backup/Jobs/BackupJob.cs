/*
 * Copies the recovery-point volume images of the requested agents into a backup location, either
 * as an archive or as a seed drive for replication. The base class runs BackupTask, which cleans
 * and verifies the request, runs the pre-archive script, pauses replication for seed drives and
 * selects and locks the images; it then computes total work, saves the seed-drive summary, builds
 * the manifest and writes segments through WriteBackup. When a segment fills or a target is
 * rejected, the job resets _jobUpdated and waits until the JobRequestChanged handler from
 * InitializeJobInternal signals it or the job is cancelled. The handler registers the new location
 * and layout helper before signalling. When writing fails, the segments and directories recorded
 * in _createdSegments and _createdRoots are deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Backup.Location;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Backup.Jobs
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "It is correct")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Microsoft.Design",
        "CA1063:ImplementIDisposableCorrectly",
        Justification = "is correct")]
    [BackgroundJobStaticInfo(BackgroundJobType.Backup, IsCancelable = true, JobProgressUnitName = "bytes")]
    public partial class BackupJob : BackgroundJob, IBackupJob, IVolumeImagesUser
    {
        /// <summary>
        /// Holds one lock per selected image, each taken for both export and copy. BackupTask's
        /// finally block disposes them, so the images stay locked for the whole write.
        /// </summary>
        private readonly ICollection<IVolumeImageLock> _imagelocks =
            new Collection<IVolumeImageLock>();

        /// <summary>
        /// Starts signalled. It is reset before each wait for user intervention and set by the
        /// request-change handler, so a WaitAny on it and the cancellation handle returns once the
        /// request changes or the job is cancelled.
        /// </summary>
        private readonly ManualResetEvent _jobUpdated = new ManualResetEvent(true);

        /// <summary>
        /// Full paths of the locations this job has targeted. InitializeJobInternal adds the first
        /// one, and the request-change handler adds new ones without duplicates.
        /// IsLocationAlreadyUsed looks up this list.
        /// </summary>
        private readonly Collection<string> _archivePaths = new Collection<string>();

        /// <summary>
        /// Incremental numbers of the segments created at each location, recorded when the layout
        /// helper reported no newly created directory. GetSegmentWriter indexes it by the current
        /// location, so a key must exist before a writer is made; InitializeJobInternal and the
        /// request-change handler add it.
        /// </summary>
        private readonly IDictionary<BackupLocation, IList<uint>> _createdSegments =
            new Dictionary<BackupLocation, IList<uint>>();

        /// <summary>
        /// The directory the layout helper created at a location. When writing fails, the whole
        /// directory is deleted and that location's segment list is dropped.
        /// </summary>
        private readonly IDictionary<BackupLocation, string> _createdRoots =
            new Dictionary<BackupLocation, string>();

        /// <summary>
        /// Layout helper for the current location, rebuilt whenever the request changes. It is used
        /// to clean corrupted data, list already exported items, create segment writers and find
        /// the temporary mount map directory.
        /// </summary>
        private IDiskLayoutHelper _layoutHelper;

        /// <summary>
        /// Created in BackupTask just before WriteBackup, which needs it to build the manifest.
        /// </summary>
        private IBackupManifestGenerator _backupManifestGenerator;

        /// <summary>
        /// Caches the selection, so every later call to SelectRequestedVolumeImages returns the
        /// same images, even after the request changes.
        /// </summary>
        private IEnumerable<IVolumeImageInternal> _requestedImages;

        /// <summary>
        /// Built in WriteBackup. Its segment id is raised by one on each manual span, and it is
        /// passed to the post-archive and segment scripts.
        /// </summary>
        private BackupManifest _manifest;

        public BackupJob(BackupJobRequest request)
            : base(request)
        {
        }

        public Guid CoreId => CoreIdService.CoreId;

        public new BackupJobRequest Request => (BackupJobRequest)base.Request;

        /// <summary>
        /// Reading this runs the image selection if it is not cached yet. That can throw
        /// NoRecoveryPointInArchiveException and change Request.AgentIds.
        /// </summary>
        public IEnumerable<string> UsedVolumeImagesIds => SelectRequestedVolumeImages().Select(vi => vi.Id);

        public override IBackgroundJobReportingComponent ReportingComponent =>
            ReportingComponentsFactory.CreateBackupJobReportingComponent(this);

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentNameSelector AgentNameSelector { get; set; }

        [ExternalDependency]
        public IApplicationIdService CoreIdService { get; set; }

        [ExternalDependency]
        public IConfigurationService ConfigurationService { get; set; }

        [ExternalDependency]
        public ICloudService CloudService { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        [ExternalDependency]
        public INetworkShareMapper NetworkShareMapper { get; set; }

        [ExternalDependency]
        public IBackupService BackupService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackupSegmentWriterFactory BackupSegmentWriterFactory { get; set; }

        [ExternalDependency]
        public IFileWriterFactory FileWriterFactory { get; set; }

        [ExternalDependency]
        public ISeedDriveService SeedDriveService { get; set; }

        [ExternalDependency]
        public IScheduledBackupService ScheduledBackupService { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IBackupManifestGeneratorFactory BackupManifestGeneratorFactory { get; set; }

        [ExternalDependency]
        public IDiskLayoutHelperFactory DiskLayoutHelperFactory { get; set; }

        [ExternalDependency]
        public IFreeSpaceRetrieverFactory FreeSpaceRetrieverFactory { get; set; }

        [ExternalDependency]
        public IDataBlockCacheFactory DataBlockCacheFactory { get; set; }

        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider { get; set; }

        public BackupManifest BackupManifest => _manifest;

        /// <summary>
        /// BackupTask is the body the base class runs for this job.
        /// </summary>
        protected override Action JobActionInternal => BackupTask;

        protected IEnumerable<string> ArchivePaths => _archivePaths;

        /// <summary>
        /// A job is incremental when the location recycles delta segments. This decides whether
        /// corrupted data is cleaned, whether already exported images are skipped, whether an empty
        /// selection is allowed and whether a scheduled job fails when a segment does not fit.
        /// WriteBackup can switch the request into this mode during auto-segmentation.
        /// </summary>
        private bool IsIncremental => Request.Location.RecycleAction == SegmentRecycleAction.DeltaSegments;

        private string RunningPhase => SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhaseRunning, BackupOrSeedDriveCopying);

        private string BackupOrSeedDriveCopying => Request.IsSeedDrive ? BackupLocalization.SeedDriveCopying : BackupLocalization.BackupLowerCase;

        private string GetArchivePathes => string.Join(", ", _archivePaths);

        /// <summary>
        /// Compares the location's full path, resolved with the cloud service, against every path
        /// this job has targeted, including ones from earlier request changes.
        /// </summary>
        public bool IsLocationAlreadyUsed(BackupLocation location)
        {
            return _archivePaths.Contains(location.GetFullPath(CloudService));
        }

        /// <summary>
        /// Must run before BackupTask. It prepares the layout helper and registers the first
        /// location in both the path list and the segment map, so GetSegmentWriter can index
        /// _createdSegments by Request.Location.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            _layoutHelper = DiskLayoutHelperFactory.CreateRetried(
                Request.Location, 
                CancellationToken);
            _archivePaths.Add(Request.Location.GetFullPath(CloudService));
            _createdSegments.Add(Request.Location, new List<uint>());
            UpdateJobSummary();

            // A job waiting for user intervention is resumed by a change to its request, such as a
            // new location. The handler registers that location, rebuilds the layout helper and
            // refreshes the summary before it sets _jobUpdated, so the waiting thread sees the new
            // state when it wakes.
            JobRequestChanged += (o, e) =>
                                     {
                                         var path = Request.Location.GetFullPath(CloudService);

                                         if (!_archivePaths.Contains(path))
                                         {
                                             _archivePaths.Add(path);
                                         }

                                         if (!_createdSegments.ContainsKey(Request.Location))
                                         {
                                             _createdSegments.Add(Request.Location, new List<uint>());
                                         }

                                         _layoutHelper = DiskLayoutHelperFactory.CreateRetried(
                                             Request.Location, 
                                             CancellationToken);

                                         UpdateJobSummary();
                                         _jobUpdated.Set();
                                     };
        }

        /// <summary>
        /// Unsubscribes from the repositories found from the request's current agent ids and
        /// deletes the temporary mount map directory. Both happen before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            foreach (var repository in GetJobRepositories())
            {
                repository.RepositoryStatusChanged -= RepositoryStatusChanged;
            }

            _jobUpdated.Dispose();

            DeleteTempMapsDirectory();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Hook for derived classes. isLast is true only after the final segment. imageCount is the
        /// number of images started so far, counting the image that spanned, taken as its index
        /// plus one.
        /// </summary>
        protected virtual void OnSegmentWriteFinished(bool isLast, int imageCount)
        {
        }

        /// <summary>
        /// Does nothing when no layout helper was created. A failure to delete is logged at debug
        /// level and not rethrown, so Dispose goes on.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "it's ok")]
        private void DeleteTempMapsDirectory()
        {
            if (_layoutHelper != null)
            {
                string tempMapDirectory = _layoutHelper.GetAgentVolumeMountIndexTempDirectory(Id);

                try
                {
                    var diskHelper = new DiskHelper();

                    if (diskHelper.IsDirectoryExists(tempMapDirectory))
                    {
                        diskHelper.DeleteDirectory(tempMapDirectory);
                    }
                }
                catch (Exception e)
                {
                    Logger.DebugException(e, "Cannot delete temp mount maps directory");
                }
            }
        }

        private void ExecutePowerShellPrescript()
        {
            // Runs the pre-archive script with the request, the job id and the core id. BackupTask
            // calls it after the repository subscriptions and before replication is paused.
            Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhasePowerShellPreArchiveScript, BackupOrSeedDriveCopying);

            var parametersDictionary = new Dictionary<string, object>
                                           {
                                               {"BackupJobRequest", Request},
                                               {"JobId", Id},
                                               {"CoreId", CoreId},
                                           };

            PowerShellExecutionService.RunPowerShellScriptFromFile(ScriptName.BackupPreArchive, parametersDictionary, CancellationToken);
        }

        private void ExecutePowerShellPostscript()
        {
            // Also passes the manifest. It runs only when BackupTask finishes without an
            // exception; the early return for an empty selection skips it.
            Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhasePowerShellPostArchiveScript, BackupOrSeedDriveCopying);

            var parametersDictionary = new Dictionary<string, object>
                                           {
                                               {"BackupJobRequest", Request},
                                               {"JobId", Id},
                                               {"CoreId", CoreId},
                                               {"Manifest", _manifest},
                                           };

            PowerShellExecutionService.RunPowerShellScriptFromFile(ScriptName.BackupPostArchive, parametersDictionary, CancellationToken);
        }

        private IEnumerable<IRepository> GetJobRepositories()
        {
            // Returns an empty sequence when either provider is null. Otherwise it maps each
            // requested agent to its repository, skips agents with no repository summary, and
            // keeps each repository once so no handler is attached twice.
            return AgentsRecoveryPointsProvider == null || RepositoriesProvider == null ? Enumerable.Empty<IRepository>() : Request.AgentIds.Select(agentId => AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(agentId, true).RepositorySummaryInfo).Where(info => info != null).Select(info => info.Id).Distinct().Select(x => RepositoriesProvider.AllRepositories[x]);
        }

        /// <summary>
        /// Ordering matters here. Replication is paused before images are selected, images are
        /// locked before work is measured, and the seed-drive summary is saved before any data is
        /// written.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Necessary")]
        private void BackupTask()
        {
            Logger.Info("Starting {0} job '{1}'", Request.IsSeedDrive ? "seed drive copy" : "backup", Id);
            // Validation runs before any subscription, script or pause, so a rejected request
            // leaves nothing to undo.
            BackupService.CleanAndVerifyBackupJobRequest(Request);

            // The handler cancels the job if one of these repositories is unmounted.
            foreach (var repository in GetJobRepositories())
            {
                repository.RepositoryStatusChanged += RepositoryStatusChanged;
            }

            ExecutePowerShellPrescript();
            Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.StartingPhase, BackupOrSeedDriveCopying);
            AgentIdsCollection pausedAgentIdsCollection = null;
            SeedDriveSummary seedDriveInfo = null;
            // For seed drives, replication is paused before images are selected and is resumed
            // once the summary is saved, or when the job ends before that.
            if (Request.IsSeedDrive)
            {
                // Returns only the agents this call paused, so agents that were already paused
                // stay paused after the resume.
                pausedAgentIdsCollection = PauseAgentsReplication(Request.AgentIds, Request.RemoteSlaveCoreIds);
            }

            try
            {
                if (Request.IsSeedDrive)
                {
                    // Drops agents with no slave cores from the request before selection, because
                    // selection reads Request.AgentIds.
                    RemoveAgentsWithoutSetupedReplication();
                }

                if (IsIncremental)
                {
                    // Incremental jobs clean corrupted data at the location before selection
                    // compares the images with what is already exported there.
                    _layoutHelper.DeleteCorruptedData(CoreId, Request.AgentIds);
                }

                

                // This first call computes and caches the selection. Later calls from
                // CalculateWork and UsedVolumeImagesIds reuse it.
                var images = SelectRequestedVolumeImages().ToList();

                // Selection does not throw for incremental or scheduled jobs, so an empty result
                // ends the job here without error. The finally block still runs.
                if (IsIncremental || Request.IsScheduled)
                {
                    if (!images.Any())
                    {
                        Logger.Info("No recovery points at the chosen time interval to add to incremental archive.");
                        return;
                    }
                }

                _imagelocks.AddRange(
                    images.Select(
                        x =>
                        x.LockImage(
                            VolumeImageLockPurposeFlags.Export | VolumeImageLockPurposeFlags.Copy)));

                // Total work is the sum of the image sizes in bytes. Segment writer progress
                // events add to Progress in the same unit.
                TotalWork = CalculateTotalWork();
                Progress = 0;
                if (Request.IsSeedDrive)
                {
                    // The summary is saved and replication resumed before any data is written. A
                    // non-null seedDriveInfo then marks that the summary exists.
                    seedDriveInfo = WriteSeedDriveSummary(images, Id, Request.RemoteSlaveCoreIds);
                    ResumeAgentsReplication(pausedAgentIdsCollection);
                }

                _backupManifestGenerator = BackupManifestGeneratorFactory.Create(Request, CoreId);

                WriteBackup(images, Id);

                if (Request.IsScheduled)
                {
                    // Records the newest timestamp among the written images, so the next scheduled
                    // run can start after it. images is not empty here, because an empty scheduled
                    // selection has already returned.
                    ScheduledBackupService.SetLastArchivedRecoveryPointTimestamp(Request.ScheduleConfigurationId, images.Max(x => x.UtcCreatedTimestamp));
                }
            }
            catch
            {
                // seedDriveInfo is set only after the summary was saved, so only then is there an
                // entry to remove and replication to resume here. Otherwise the finally block
                // resumes replication.
                if (Request.IsSeedDrive && seedDriveInfo != null)
                {
                    RevertSeedDriveSummary(seedDriveInfo);
                    ResumeAgentsReplication(pausedAgentIdsCollection);
                }

                throw;
            }
            finally
            {
                // Locks are released on success, failure and early return alike.
                _imagelocks.ForEach(volumeLock => volumeLock.Dispose());

                // Covers the paths where the summary was never saved, including the early return
                // for an empty selection.
                if (Request.IsSeedDrive && seedDriveInfo == null)
                {
                    ResumeAgentsReplication(pausedAgentIdsCollection);
                }

                if (_jobUpdated != null)
                {
                    _jobUpdated.Dispose();
                }
            }

            ExecutePowerShellPostscript();
        }

        /// <summary>
        /// Every agent with no slave core is reported in one event. Request.AgentIds is replaced
        /// only when at least one agent was dropped. If every agent is dropped the list becomes
        /// empty, and a non-incremental, non-scheduled job then fails in selection with
        /// NoRecoveryPointInArchiveException.
        /// </summary>
        private void RemoveAgentsWithoutSetupedReplication()
        {
            var goodAgents = new List<Guid>();
            var agentsWithoutReplication = new List<Guid>();

            foreach (Guid requestedAgent in Request.AgentIds)
            {
                var agentToBackup = AgentsProvider.AllKnownAgents[requestedAgent];

                // An agent counts as replicated when its info lists at least one slave core.
                var isReplicated = agentToBackup.GetInfo().SlaveCoreInfoItems.Any();
                if (isReplicated)
                {
                    goodAgents.Add(requestedAgent);
                }
                else
                {
                    agentsWithoutReplication.Add(requestedAgent);
                }
            }

            if (agentsWithoutReplication.Any())
            {
                EventGenerator.GenerateEvent<SeedDriveAgentIsNotReplicatedEvent, EventDetailsInfo>(
                    new EventDetailsInfo
                    {
                        AgentIds = new AgentIdsCollection(agentsWithoutReplication),
                    });

                Request.AgentIds = new AgentIdsCollection(goodAgents); //not to process them
            }
        }

        /// <summary>
        /// Builds each agent's image list from the date range, optionally completes image chains,
        /// skips images already exported for incremental jobs, merges agents that share an archive
        /// agent id and rewrites the request's agent ids. Each list stored in volumeImages is
        /// non-empty, and later steps read Value[0] on that basis.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Necessary")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity", Justification = "I am sorry")]
        private IEnumerable<IVolumeImageInternal> SelectRequestedVolumeImages()
        {
            if (_requestedImages != null)
            {
                return _requestedImages;
            }

            var startDate = Request.StartDate;
            var endDate = Request.EndDate;

            if (Request.IsScheduled)
            {
                // For scheduled jobs both bounds become MinValue. The filter below reads MinValue
                // as no upper bound, so every recovery point is a candidate.
                endDate = startDate = DateTime.MinValue;
            }

            var volumeImages = new Dictionary<IAgent, List<IVolumeImageInternal>>();
            var requestedStartDate = startDate;

            foreach (var agentId in Request.AgentIds)
            {
                // Reset for each agent, because the seed-drive branch can move the start date per
                // agent.
                startDate = requestedStartDate;
                var agent = AgentsProvider.AllAgents[agentId];

                if (Request.IsSeedDrive)
                {
                    if (Request.IncludeReplicatedRPs)
                    {
                        startDate = DateTime.MinValue;
                    }
                    else if (startDate == DateTime.MinValue)
                    {
                        // With no start date given, the copy starts just after the oldest
                        // last-replicated point among the requested slave cores, so every
                        // requested slave gets what it lacks. For example, with slaves at
                        // 10:00:00.000 and 09:00:00.000, the start is 09:00:00.001.
                        var requestedSlaveCoresSettings =
                            AgentsProvider.AllKnownAgents[agentId]
                                .Configuration.ReplicationSettings.Get()
                                .AgentRemoteSlaveCoreSettings.Where(x => Request.RemoteSlaveCoreIds.Contains(x.RemoteSlaveCoreId))
                                .ToArray();

                        // If none of the agent's replication settings match the requested slave
                        // cores, the start stays at MinValue.
                        if (requestedSlaveCoresSettings.Any())
                        {
                            var earliestLastReplicatedTimestamp =
                                requestedSlaveCoresSettings.Min(x => x.LastReplicatedRecoveryPointTimestamp);
                            startDate = earliestLastReplicatedTimestamp.AddMilliseconds(1); //add 1 ms not to copy the same RP as was on core on previous replication
                        }
                    }
                }


                var dictionary = new Dictionary<Guid, List<IVolumeImageInternal>>();
                // The images returned by GetServiceVolumeImagesForRange are removed from the
                // candidates below with Except.
                var allUnrelatedVolumeImages =
                    RecoveryPointsProvider.QueryRecoveryPoints(agentId, false, false)
                        .GetServiceVolumeImagesForRange();
                var queryVolumeImages =
                    RecoveryPointsProvider.QueryRecoveryPoints(agentId, false, false)
                        .Values.SelectMany(x => x.VolumeImages)
                        .Except(allUnrelatedVolumeImages)
                        .Where(x => startDate <= x.UtcCreatedTimestamp && (endDate == DateTime.MinValue || x.UtcCreatedTimestamp <= endDate))
                        .OrderBy(x => x.UtcCreatedTimestamp)
                        .Cast<IVolumeImageInternal>()
                        .ToArray();

                // Images are grouped by DriverVolumeId. Any image whose PreviousImage is not in
                // its group starts a chain, and the rest of that image's chain, from
                // GetImageChain, is appended so the group holds the images it depends on.
                if (!Request.IsScheduled && Request.BuildChain)
                {
                    foreach (var vi in queryVolumeImages)
                    {
                        if (!dictionary.ContainsKey(vi.DriverVolumeId))
                        {
                            dictionary.Add(vi.DriverVolumeId, new List<IVolumeImageInternal>());
                        }

                        dictionary[vi.DriverVolumeId].Add(vi);
                    }

                    foreach (var list in dictionary.Values)
                    {
                        var cleanList
                            = list
                                .Where(x => !list.Contains(x.PreviousImage))
                                .ToList();

                        // Only the chain starts add images. Images whose predecessor is already in
                        // the group add nothing more.
                        cleanList.ForEach(
                            vi =>
                            list.AddRange(
                                vi.GetImageChain()
                                    .Cast<IVolumeImageInternal>()
                                    .Except(new[] { vi })));

                        // An agent with several volumes gets each volume's list appended under the
                        // same agent key.
                        if (!volumeImages.ContainsKey(agent))
                        {
                            volumeImages[agent] = list;
                        }
                        else
                        {
                            volumeImages[agent].AddRange(list);
                        }
                    }
                }
                else if (queryVolumeImages.Length > 0)
                {
                    // The agent is added only when something matched, which keeps every stored
                    // list non-empty.
                    volumeImages[agent] = queryVolumeImages.ToList();
                }
            }

            if (IsIncremental)
            {
                ExcludeAlreadyExportedImages(volumeImages);
            }

            // An empty selection is an error only for manual full jobs. Incremental and scheduled
            // jobs return an empty sequence instead.
            if (!volumeImages.Any() && !IsIncremental && !Request.IsScheduled)
            {
                throw new NoRecoveryPointInArchiveException(BackupLocalization.NoRecoveryPointsToBackup);
            }

            _requestedImages = GetMergedImages(volumeImages);
            // Runs after merging, because it reads the archive agent id from each agent's first
            // image.
            FixAgentIdsInRequest(volumeImages);

            return _requestedImages;
        }

        /// <summary>
        /// Groups agents by the archive agent id of their first image and keeps only groups with
        /// more than one agent. For example, agents B and C whose images both carry archive id A
        /// give the entry A → [B, C].
        /// </summary>
        private static Dictionary<Guid, List<IAgent>> AgentsToMerge(Dictionary<IAgent, List<IVolumeImageInternal>> imagesByAgent)
        {
            return
                imagesByAgent
                    .GroupBy(k => k.Value[0].GetAgentIdForArchive(), v => v.Key)
                    .Where(x => x.Count() > 1)
                    .ToDictionary(k => k.Key, v => v.ToList());
        }

        /// <summary>
        /// When nothing needs merging, all lists are flattened. Otherwise each unmerged agent's
        /// list is added unchanged, and each group is combined by MergeAgents.
        /// </summary>
        private static IEnumerable<IVolumeImageInternal> GetMergedImages(Dictionary<IAgent, List<IVolumeImageInternal>> imagesByAgent)
        {
            var finalResult = new List<IVolumeImageInternal>();
            var agentsToMerge = AgentsToMerge(imagesByAgent);

            if (agentsToMerge.Count < 1)
            {
                return imagesByAgent.SelectMany(i => i.Value).ToList();
            }

            var remainingAgents = imagesByAgent.Keys.Except(agentsToMerge.SelectMany(x => x.Value));

            foreach (var agent in remainingAgents)
            {
                finalResult.AddRange(imagesByAgent[agent]);
            }

            foreach (var originalAgentId in agentsToMerge.Keys.ToList())
            {
                var currentAgents = agentsToMerge[originalAgentId];
                var dictionary =
                    imagesByAgent.Where(i => currentAgents.Contains(i.Key))
                        .ToDictionary(k => k.Key, v => v.Value);

                finalResult.AddRange(MergeAgents(originalAgentId, currentAgents, dictionary));
            }

            return finalResult;
        }

        /// <summary>
        /// The main agent is the one whose Id equals the archive id. Failing that, it is the agent
        /// whose first image is the earliest. That agent's list object itself is extended and
        /// returned, with the other lists appended oldest-first and images the comparer finds equal
        /// skipped.
        /// </summary>
        private static IEnumerable<IVolumeImageInternal> MergeAgents(Guid originalAgentId, IEnumerable<IAgent> agents, Dictionary<IAgent, List<IVolumeImageInternal>> imagesByAgent)
        {
            var mainAgent = agents.FirstOrDefault(x => x.Id == originalAgentId);
            List<IVolumeImageInternal> result;

            if (mainAgent != null)
            {
                result = imagesByAgent[mainAgent];
            }
            else
            {
                // Uses the first entry as the initial candidate, then keeps any agent whose first
                // image is older.
                mainAgent = imagesByAgent.FirstOrDefault().Key;
                result = imagesByAgent[mainAgent];

                foreach (var a in imagesByAgent.Keys.ToList())
                {
                    if (imagesByAgent[a][0].UtcCreatedTimestamp < result[0].UtcCreatedTimestamp)
                    {
                        mainAgent = a;
                        result = imagesByAgent[a];
                    }
                }
            }

            var remainingImagesLists =
                imagesByAgent.Where(a => a.Key != mainAgent)
                    .Select(a => a.Value)
                    .OrderBy(i => i[0].UtcCreatedTimestamp).ToList();

            foreach (var volumeImageses in remainingImagesLists)
            {
                // An image whose agent id, volume and epoch are already in the result is skipped,
                // so a volume image reached through two agents is written once.
                result.AddRange(volumeImageses.Except(result, new VolumeImageInternalEqualityComparer()));
            }

            return result;
        }

        /// <summary>
        /// For each agent whose images belong to another archive agent id, that id takes the
        /// agent's place in Request.AgentIds. For example, agent B holding images of archive id A
        /// causes A to be added, if missing, and B to be removed.
        /// </summary>
        private void FixAgentIdsInRequest(Dictionary<IAgent, List<IVolumeImageInternal>> imagesByAgent)
        {
            foreach (var image in imagesByAgent
                .Where(a => a.Key.Id != a.Value[0].GetAgentIdForArchive()))
            {
                var newId = image.Value[0].GetAgentIdForArchive();
                if (!Request.AgentIds.Contains(newId))
                {
                    Request.AgentIds.Add(newId);
                }

                Request.AgentIds.Remove(image.Key.Id);
            }
        }

        /// <summary>
        /// For each item the layout helper reports at the location, removes the image of the
        /// matching archive agent that has the same volume (TevoGuid) and epoch. Only the first
        /// match per item is removed. An agent whose list becomes empty is dropped, which keeps
        /// every list non-empty.
        /// </summary>
        private void ExcludeAlreadyExportedImages(Dictionary<IAgent, List<IVolumeImageInternal>> volumeImages)
        {
            // Called before FixAgentIdsInRequest, so it uses the agent ids as requested.
            var infos = _layoutHelper.GetItemInfos(CoreId, Request.AgentIds);

            infos.ForEach(
                x =>
                    {
                        var volumeImagesList = volumeImages.FirstOrDefault(y => y.Value[0].GetAgentIdForArchive() == x.AgentId);
                        var images = volumeImagesList.Value;

                        if (images == null)
                        {
                            Logger.Debug("There is no old volume images for agent '{0}', no need to exclude", x.AgentId);
                            return;
                        }

                        var existing =
                            images.FirstOrDefault(i => i.DriverVolumeId == x.TevoGuid && i.EpochNumber == x.EpochNumber);
                        if (existing != null)
                        {
                            images.Remove(existing);

                            if (!images.Any())
                            {
                                volumeImages.Remove(volumeImagesList.Key);
                            }
                        }
                    });
        }

        /// <summary>
        /// Given to the manifest generator as the per-agent work callback.
        /// </summary>
        private ulong CalculatePerAgentWork(Guid agentId)
        {
            return CalculateWork(agentId);
        }

        private ulong CalculateTotalWork()
        {
            return CalculateWork();
        }

        /// <summary>
        /// Sums Size over the selected images, limited to one archive agent id when one is given.
        /// The sum is taken as long and then cast to ulong, and it is zero when nothing matches.
        /// </summary>
        private ulong CalculateWork(Guid? agentId = null)
        {
            ulong totalWork = 0;

            var requestedImages = SelectRequestedVolumeImages().Where(x => !agentId.HasValue || x.GetAgentIdForArchive() == agentId).ToList();

            if (requestedImages.Any())
            {
                totalWork = (ulong)requestedImages.Sum(x => (long)x.Size);
            }

            return totalWork;
        }

        private BackupManifest GenerateManifest(IList<IVolumeImageInternal> images, Guid backupId)
        {
            return _backupManifestGenerator.GenerateManifest(
                images, 
                backupId, 
                Request.BackupVersion,
                CalculatePerAgentWork);
        }

        /// <summary>
        /// Cloud locations never fail here. For other locations, a scheduled incremental job whose
        /// image did not fit, with no auto-segmentation requested, throws an error stating the free
        /// space at the location instead of waiting for user intervention.
        /// </summary>
        private void ValidateStatusForSheduled(WriteStatus writeStatus)
        {
            if (Request.Location is CloudBackupLocation)
            {
                return;
            }

            if (writeStatus != null && !writeStatus.AutoSegmentationRequested && writeStatus.Incomplete && IsIncremental && Request.IsScheduled)
            {
                Logger.Error("Volume image write did not fit. Incremental scheduled backup job will fail.");

                IFreeSpaceRetriever freeSpaceRetriever = FreeSpaceRetrieverFactory.CreateWinApiRetriever();
                UInt64 availableSpace = freeSpaceRetriever.GetAvailableFreeSpaceOn(Request.Location.Path);

                string errorText = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ScheduledIncrementalBackupDoesntFit, ByteCount.Format(availableSpace), Request.Location.Path); 

                throw new InvalidBackupTargetException(errorText);
            }
        }

        /// <summary>
        /// Writes the images in order through one segment writer at a time. When an image does not
        /// fit, the current segment is closed, the job waits, a new writer is made and the same
        /// image goes on from the returned status. Any failure deletes what this job created.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1506:AvoidExcessiveClassCoupling", 
            Justification = "That's correct")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity", 
            Justification = "later")]
        private void WriteBackup(IEnumerable<IVolumeImageInternal> images, Guid backupId)
        {
            Phase = RunningPhase;

            // Base images come first, because true sorts before false in descending order, and
            // each part is ordered by epoch ascending.
            var orderedByLocalVolume =
                images
                    .OrderByDescending(x => x.IsBaseImage)
                    .ThenBy(x => x.EpochNumber)
                    .ToList();

            // Evaluated lazily when GetCoreInfo reads it.
            var encryptionKeyIds = orderedByLocalVolume.Select(x => x.EncryptionKeyId);
            IBackupSegmentWriter segmentWriter = null;

            _manifest = GenerateManifest(orderedByLocalVolume, backupId);
            var info = GetCoreInfo(encryptionKeyIds);
            // Runs once for the first segment here, and again inside the loop for each later
            // segment.
            ExecutePowerShellPreWritingSegmentScript();
            // The deduplication cache exists only when at least one image comes from a backup-type
            // repository. The other cache is always created.
            IDataBlockCache deduplicationCache = null;
            if (orderedByLocalVolume.Any(x => x.RepositoryInfo.RepositoryType == RepositoryType.backup))
            {
                deduplicationCache = DataBlockCacheFactory.Create(BackupService.ReadConfiguration().MaxDedupeCacheRecords);
            }

            IDataBlockCache cache = DataBlockCacheFactory.Create(BackupService.ReadConfiguration().MaxDedupeCacheRecords);
            try
            {
                segmentWriter = GetSegmentWriter(_manifest, info, cache, deduplicationCache);

                foreach (var image in orderedByLocalVolume)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    Logger.Info("Writing volume image {0} to {1}", image.Id, Request.IsSeedDrive ? "seed drive" : "backup");
                    Phase = RunningPhase;
                    
                    // Images from different repository types can be mixed, so the writer mode is
                    // set again for each image.
                    SwitchWriterToRepositorySpecificImplementation(image, segmentWriter);

                    var status = segmentWriter.Write(image);
                    // Each pass closes the full segment, runs the post-segment script with
                    // isLastSegment false, disposes the writer, waits, then reopens a writer and
                    // continues the same image from the status.
                    while (status != null && status.Incomplete)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                        ValidateStatusForSheduled(status);
                        Logger.Info("Volume image write did not fit; will span to the next segment");
                        segmentWriter.CompleteSegmentBackup();
                        ExecutePowerShellPostWritingSegmentScript(false);
                        segmentWriter.Dispose();
                        segmentWriter = null;

                        Logger.Debug("{0} job requires user intervention", Request.IsSeedDrive ? "Seed drive copy" : "Backup");
                        // Reset before the status changes, so the wait returns only after a later
                        // request change or cancellation.
                        _jobUpdated.Reset();
                        Status = JobStatus.WaitingForUserIntervention;
                        OnSegmentWriteFinished(false, orderedByLocalVolume.IndexOf(image) + 1);

                        // With auto-segmentation, the location switches to delta segments and the
                        // changed request is submitted through UpdateJobRequest. Otherwise the
                        // phase shows the writer's wait reason and the manifest moves to the next
                        // segment id.
                        if (status.AutoSegmentationRequested)
                        {
                            Request.Location.RecycleAction = SegmentRecycleAction.DeltaSegments;
                            UpdateJobRequest(Request);
                        }
                        else
                        {
                            Phase = status.WaitReason;
                            _manifest.Segment.Id += 1;
                        }

                        WaitHandle.WaitAny(new WaitHandle[] { _jobUpdated, CancellationToken.WaitHandle });
                        Phase = RunningPhase;

                        Status = JobStatus.Running;
                        CancellationToken.ThrowIfCancellationRequested();

                        // Per-agent TotalWork in the shared manifest is zeroed before the next
                        // writer is built from it.
                        _manifest.Agents.ForEach(x => x.TotalWork = 0);
                        segmentWriter = GetSegmentWriter(_manifest, info, cache, deduplicationCache);
                        SwitchWriterToRepositorySpecificImplementation(image, segmentWriter);
                        ExecutePowerShellPreWritingSegmentScript();
                        Phase = RunningPhase;
                        
                        // Passing the previous status lets the writer go on with the image it
                        // stopped in.
                        status = segmentWriter.Write(image, status);
                    }
                }

                // The last segment is closed before the backup as a whole is completed.
                segmentWriter.CompleteSegmentBackup();
                segmentWriter.CompleteBackup();
                OnSegmentWriteFinished(true, orderedByLocalVolume.Count);
            }
            catch (IOException exception)
            {
                // The writer is disposed before cleanup, and the finally block still deletes the
                // created data if disposal throws. The error is logged with the "en" culture and
                // rethrown as an InvalidOperationException carrying the localized message.
                try
                {
                    if (segmentWriter != null)
                    {
                        segmentWriter.Dispose();
                        segmentWriter = null;
                    }
                }
                finally
                {
                    DeleteCreatedData();
                }

                Logger.ErrorException(exception, SafeFormatter.Format(System.Globalization.CultureInfo.GetCultureInfo("en"), BackupLocalization.WritingBackupErrorOccured, exception.Message));
                throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.WritingBackupErrorOccured, exception.Message));
            }
            catch (Exception)
            {
                // Other failures, cancellation among them, get the same cleanup and are rethrown
                // unchanged.
                try
                {
                    if (segmentWriter != null)
                    {
                        segmentWriter.Dispose();
                        segmentWriter = null;
                    }
                }
                finally
                {
                    DeleteCreatedData();
                }

                throw;
            }
            finally
            {
                // The catch blocks set segmentWriter to null after disposing it, so only a writer
                // still held is disposed here.
                if (cache != null) cache.Dispose();
                if (deduplicationCache != null) deduplicationCache.Dispose();
                if (segmentWriter != null) { segmentWriter.Dispose(); }
            }

            // Runs with isLastSegment true, and only after every image was written.
            ExecutePowerShellPostWritingSegmentScript(true);
        }

        private void ExecutePowerShellPreWritingSegmentScript()
        {
            // Gives the script the request, job id, core id and current manifest before each
            // segment is written.
            Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhasePowerShellPreWritingSegmentScript);

            var parametersDictionary = new Dictionary<string, object>
                                           {
                                               {"BackupJobRequest", Request},
                                               {"JobId", Id},
                                               {"CoreId", CoreId},
                                               {"Manifest", _manifest},
                                           };

            PowerShellExecutionService.RunPowerShellScriptFromFile(ScriptName.BackupPreWritingSegment, parametersDictionary, CancellationToken);
        }

        private void ExecutePowerShellPostWritingSegmentScript(bool isLastSegment)
        {
            // Gives the script the manifest and whether this segment ends the backup.
            Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhasePowerShellPostWritingSegmentScript);

            var parametersDictionary = new Dictionary<string, object>
                                           {
                                               {"BackupJobRequest", Request},
                                               {"JobId", Id},
                                               {"CoreId", CoreId},
                                               {"Manifest", _manifest},
                                               {"IsLastSegment", isLastSegment}
                                           };

            PowerShellExecutionService.RunPowerShellScriptFromFile(ScriptName.BackupPostWritingSegment, parametersDictionary, CancellationToken);
        }

        private IBackupSegmentWriter GetSegmentWriter(BackupManifest manifest, FixedCoreInformation info, IDataBlockCache cache, IDataBlockCache backupCache)
        {
            // Tries again until a writer initializes, the job is cancelled or a scheduled
            // incremental job gets a rejected target.
            for (; ; )
            {
                CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var segmentWriter = BackupSegmentWriterFactory.CreateSegmentWriter(Request, CancellationToken,
                                                                                       manifest, 
                                                                                       info, 
                                                                                       _layoutHelper,
                                                                                       cache,
                                                                                       backupCache);
                    // The writer's progress is added to the job's Progress in bytes, in line with
                    // TotalWork.
                    segmentWriter.Progress += x => Progress += x;
                    segmentWriter.Initialize();

                    // Only the first writer at a location is recorded. If the layout helper
                    // created a directory, the whole directory is recorded; otherwise this
                    // writer's segment number is.
                    if (!_createdRoots.ContainsKey(Request.Location))
                    {
                        if (!string.IsNullOrEmpty(_layoutHelper.CreatedDirectory))
                        {
                            _createdRoots.Add(Request.Location, _layoutHelper.CreatedDirectory);
                        }
                        else
                        {
                            _createdSegments[Request.Location].Add(segmentWriter.IncrementalNumber);
                        }
                    }

                    return segmentWriter;
                }
                catch (InvalidBackupTargetException exception)
                {
                    // A scheduled incremental job has no user to pick a new target, so the
                    // rejection fails the job.
                    if (IsIncremental && Request.IsScheduled)
                    {
                        Logger.ErrorException(exception, "Scheduled incremental backup job failed. The segment might be incomplete.");
                        throw;
                    }

                    // Drops the most recently added archive path before waiting for the user to
                    // change the request.
                    _archivePaths.RemoveAt(_archivePaths.Count - 1);
                    Logger.DebugException(exception, "{0} job requires user intervention", Request.IsSeedDrive ? "Seed drive copy" : "Backup");
                    _jobUpdated.Reset();
                    Phase = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.PhaseInvalidBackupTarget, exception.Data["TargetError"]);
                    Logger.Debug("Phase: {0}", Phase);
                    Status = JobStatus.WaitingForUserIntervention;
                    // After the request changes, the loop tries again with the new location and
                    // its rebuilt layout helper.
                    WaitHandle.WaitAny(new WaitHandle[] { _jobUpdated, CancellationToken.WaitHandle });
                    Phase = RunningPhase;
                    Status = JobStatus.Running;
                }
            }
        }

        /// <summary>
        /// For each requested agent, stores the timestamps of its earliest and latest selected
        /// images. It also stores the ids of every selected image whose timestamp equals that
        /// latest one. The summary is then added to the outstanding seed drives in the seed-drive
        /// configuration. First and Last need each requested agent to have at least one selected
        /// image.
        /// </summary>
        private SeedDriveSummary WriteSeedDriveSummary(IEnumerable<IVolumeImageInternal> images, Guid backupId, IEnumerable<Guid> remoteSlaveCoreIds)
        {
            var seedDriveInfo = new SeedDriveSummary { Id = backupId };
            seedDriveInfo.SlaveCoreIds.AddRange(remoteSlaveCoreIds);
            
            foreach (var agentId in Request.AgentIds)
            {
                var agentOrderedImages =
                    images
                        .Where(x => x.AgentAssociation.AgentId == agentId)
                        .OrderBy(x => x.UtcCreatedTimestamp);

                var earliestImage = agentOrderedImages.First();
                var latestImage = agentOrderedImages.Last();
                // This filter runs over all selected images, not just the agent's.
                var latestAgentImages = images.Where(x => x.UtcCreatedTimestamp == latestImage.UtcCreatedTimestamp);

                var agentSeedDriveInfo = new AgentSeedDriveInfo
                {
                    AgentId = agentId,
                    UtcCreatedTimestamp = DateTime.UtcNow,
                    UtcEarliestRecoveryPointTimestamp = earliestImage.UtcCreatedTimestamp,
                    UtcLatestRecoveryPointTimestamp = latestImage.UtcCreatedTimestamp
                };

                foreach (var volumeImageId in latestAgentImages.Select(x => x.Id))
                {
                    agentSeedDriveInfo.LatestRecoveryPointVolumeImageIds.Add(new SeedDriveVolumeImageId { VolumeImageId = volumeImageId });
                }
                
                seedDriveInfo.AgentSeedDrivesInfo.Add(agentSeedDriveInfo);
            }

            var configuration = SeedDriveService.ReadConfiguration();
            configuration.OutstandingSeedDrives.Add(seedDriveInfo);
            SeedDriveService.WriteConfiguration(configuration);

            return seedDriveInfo;
        }

        /// <summary>
        /// Removes the summary object that WriteSeedDriveSummary returned and saves the
        /// configuration again.
        /// </summary>
        private void RevertSeedDriveSummary(SeedDriveSummary seedDriveInfo)
        {
            var configuration = SeedDriveService.ReadConfiguration();
            configuration.OutstandingSeedDrives.Remove(seedDriveInfo);
            SeedDriveService.WriteConfiguration(configuration);
        }

        /// <summary>
        /// Only an unmount matters. The job is cancelled and then waited on, and both calls swallow
        /// exceptions so the repository's event raiser is never affected.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes", 
            Justification = "we don't ever want to fail here")]
        private void RepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs e)
        {
            if (e.NewStatus == RepositoryStatus.Unmounted)
            {
                Logger.Info("Cancelling backup {0} due to repository {1} ({2}) being unmounted", Id, e.RepositoryName, e.RepositoryId);

                try
                {
                    Cancel();
                }
                catch (Exception)
                {
                }

                try
                {
                    Task.WaitMinuteForCompletion();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the recorded segments at each location, then each recorded root directory,
        /// removing that location's segment entry. Any error is logged at debug level, so the job
        /// fails with its original exception.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "BackupJob should fail with original exception, so just try to delete directory")]
        private void DeleteCreatedData()
        {
            try
            {
                Phase = BackupLocalization.CleaningUpBackupLocation;

                foreach (var createdSegment in _createdSegments)
                {
                    // A new layout helper is made for each recorded location, because the job may
                    // have written to several locations.
                    var layoutHelper = DiskLayoutHelperFactory.Create(createdSegment.Key);
                    layoutHelper.DeleteSegments(CoreId, createdSegment.Value);
                }

                foreach (var createdRoot in _createdRoots)
                {
                    var layoutHelper = DiskLayoutHelperFactory.Create(createdRoot.Key);
                    layoutHelper.DeleteDirectory(createdRoot.Value);
                    _createdSegments.Remove(createdRoot.Key);
                }
            }
            catch (Exception exception)
            {
                Logger.DebugException(exception, "cannot delete created directories");
            }
        }

        /// <summary>
        /// For each agent, looks up the requested slave cores, skipping ids the provider does not
        /// know, and pauses that agent on each of them where it is not already paused. The returned
        /// collection lists only what was paused here.
        /// </summary>
        private AgentIdsCollection PauseAgentsReplication(AgentIdsCollection agentIdsCollection,
                                                          SlaveCoreIdsCollection slaveCoreIdsCollection)
        {
            var pausedAgentIdsCollection = new AgentIdsCollection();
            foreach (var agentId in agentIdsCollection)
            {
                var remoteSlaveCores =
                        slaveCoreIdsCollection.Select(
                            x => RemoteCoresProvider.AllSlaveCores.GetValueOrDefault(x)).Where(x => x != null);
                foreach (var remoteSlaveCore in remoteSlaveCores)
                {
                    foreach (var agent in remoteSlaveCore.ReplicatedAgents.Where(agent => agentId == agent.Id))
                    {
                        if (!agent.IsReplicationPaused)
                        {
                            agent.PauseReplication(true);
                            pausedAgentIdsCollection.Add(agent.Id);
                        }
                    }
                }
            }

            return pausedAgentIdsCollection;
        }

        /// <summary>
        /// Resumes each given agent on every known slave core, not only the requested ones. A
        /// failure for one agent is logged and the others are still resumed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need it here")]
        private void ResumeAgentsReplication(AgentIdsCollection agentIdsCollection)
        {
            foreach (var agentId in agentIdsCollection)
            {
                try
                {
                    foreach (var remoteSlaveCore in RemoteCoresProvider.AllSlaveCores.Values)
                    {
                        foreach (var agent in remoteSlaveCore.ReplicatedAgents.Where(agent => agentId == agent.Id))
                        {
                            agent.ResumeReplication();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorException(ex, "Failed to resume replication for agent with id '{0}' after Copy Job", agentId);
                }
            }
        }

        /// <summary>
        /// Maps the image's repository type to a writer mode. dedupe, phantom and backup each have
        /// their own mode, and any other type uses SwitchToDvm.
        /// </summary>
        private static void SwitchWriterToRepositorySpecificImplementation(IVolumeImageInternal image, IBackupSegmentWriter writer)
        {
            if (image.RepositoryInfo.RepositoryType == RepositoryType.dedupe)
            {
                writer.SwitchToO3EDR();
                return;
            }

            if (image.RepositoryInfo.RepositoryType == RepositoryType.phantom)
            {
                writer.SwitchToO3EPhantom();
                return;
            }

            if (image.RepositoryInfo.RepositoryType == RepositoryType.backup)
            {
                writer.SwitchToBackup();
                return;
            }

            writer.SwitchToDvm();
        }

        /// <summary>
        /// Used by MergeAgents to recognise the same volume image reached through different agents.
        /// </summary>
        private class VolumeImageInternalEqualityComparer : IEqualityComparer<IVolumeImageInternal>
        {
            /// <summary>
            /// Two images are equal when their metadata agent id, driver volume id and epoch all
            /// match.
            /// </summary>
            public bool Equals(IVolumeImageInternal x, IVolumeImageInternal y)
            {
                return (x.Metadata.AgentId == y.Metadata.AgentId)
                       && (x.DriverVolumeId == y.DriverVolumeId)
                       && (x.EpochNumber == y.EpochNumber);
            }

            /// <summary>
            /// Hashes the same three fields that Equals compares, so equal images always get equal
            /// hashes.
            /// </summary>
            public int GetHashCode(IVolumeImageInternal obj)
            {
                // unchecked lets the multiplications wrap on overflow instead of throwing.
                unchecked
                {
                    var result = 397;
                    result = (result * 397) ^ obj.Metadata.AgentId.GetHashCode();
                    result = (result * 397) ^ obj.DriverVolumeId.GetHashCode();
                    result = (result * 397) ^ obj.EpochNumber.GetHashCode();

                    return result;
                }
            }
        }
    }
}
