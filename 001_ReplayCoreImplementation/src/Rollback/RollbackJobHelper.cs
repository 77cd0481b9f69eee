/*
 * Turns a core rollback job request into the agent-side StartRollbackRequest. For every mapped
 * source volume and raw disk it builds a specification holding the image file, the epochs, the
 * start epoch and the rollback flags, then adds a boot-fix request and quota handling. When
 * auto-partitioning is requested, it first has the rollback service plan partitions, shrinks the
 * source images, asks the agent to create the partitions and rebuilds the volume and disk maps
 * from the result. Flag and start-epoch choices rely on the delta rollback helper, recovery point
 * lookups and the agent and repository providers. A separate method copies the agent's BMR log
 * into a local file for Instant targets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Utilities.DiskQuota;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.NativeWrapper.Gpt;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Implementation.Export;
using Replay.Agent.Contracts;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;
using Replay.Core.Contracts.Clusters;
using Replay.Localization.Base.Contracts;
using System.Threading;
using Replay.Logging;
using System.Xml.Serialization;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Implementation.Mounts;

namespace Replay.Core.Implementation.Rollback
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
    public class RollbackJobHelper : IRollbackJobHelper
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Key used in the source-to-target volume map for a swap entry; such entries have no
        /// volume image, so every walk of the map either skips them or handles them apart.
        /// </summary>
        private const string SwapVolumeName = "swap";
        /// <summary>
        /// Number of characters read per pass when copying the agent's BMR log.
        /// </summary>
        private const int BufferChunkSize = 3000;
        /// <summary>
        /// Gap added above the highest existing epoch of a volume to form the epoch the rolled-back
        /// data gets; for example a highest epoch of 42 yields 142.
        /// </summary>
        private const int NewEpochStep = 100;

        private readonly IRollbackService _rollbackService;
        private readonly IDeltaRollbackHelper _deltaRollbackHelper;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly ILocalMountFactory _localMountFactory;
        private readonly IDiskQuotaControlFactory _diskQuotaControlFactory;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IAgentsProvider _agentsProvider;
        /// <summary>
        /// Agents at this version or newer receive the full volume image id as the image file name.
        /// </summary>
        private readonly Version _minAgentVersionSupportsNewVolumeImageIdFormat = new Version("5.4");
        private readonly Version _debugAgentVersionSupportsNewVolumeImageIdFormat = new Version(1, 0, 0, 0);

        /// <summary>
        /// All collaborators are injected and stored as they are; the class keeps no other per-call
        /// state in fields.
        /// </summary>
        public RollbackJobHelper(IRollbackService rollbackService, IRecoveryPointsProvider recoveryPointsProvider, IDeltaRollbackHelper deltaRollbackHelper,
            ILocalMountFactory localMountFactory, IDiskQuotaControlFactory diskQuotaControlFactory, IRepositoriesProvider repositoriesProvider, IAgentsProvider agentsProvider)
        {
            _rollbackService = rollbackService;
            _deltaRollbackHelper = deltaRollbackHelper;
            _recoveryPointsProvider = recoveryPointsProvider;
            _localMountFactory = localMountFactory;
            _diskQuotaControlFactory = diskQuotaControlFactory;
            _repositoriesProvider = repositoriesProvider;
            _agentsProvider = agentsProvider;
        }

        /// <summary>
        /// Fills rollbackRequest.Volumes, Disks and FixBootRequest from the job request and
        /// recovery point, and may rewrite request itself: it clears and rebuilds
        /// SourceTargetVolumesMap under auto-partitioning and changes EnableInstant and
        /// ForceDismount. Requires request.AgentIds to hold exactly one id, because Single throws
        /// otherwise. The steps run in a fixed order: request settings are adjusted first because
        /// ComposeRollbackFlags reads them, volumes come before disks, and quotas come last because
        /// they edit the volume specifications already added.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Ok")]
        public void FillRollbackRequest(Guid jobId, RollbackJobRequest request, StartRollbackRequest rollbackRequest, IAgentClient agentClient, IRecoveryPoint recoveryPoint, CoreCallbackServiceConfiguration callbackConfiguration)
        {
            // Metadata of request.Target.AgentId comes from the provider's cache when that agent
            // is registered; otherwise it is fetched live through agentClient with empty
            // credentials. All target volume lookups below use it.
            Guid sourceAgentId = request.Target.AgentId;
            Guid jobAgentId = request.AgentIds.Single();
            AgentMetadata targetMetadata = _agentsProvider.AllAgents.ContainsKey(sourceAgentId)
                ? _agentsProvider.AllAgents[sourceAgentId].GetCachedMetadata()
                : agentClient.GetCurrentMetadata(new MetadataCredentials(), CancellationToken.None);

            IEnumerable<RollbackPartition> autoPartitionedVolumes = null;

            // Only Instant targets collect volumes whose quota state must be carried over; for
            // other targets the list stays null, which also turns off quota tracking in
            // CreatePartitionRequest and skips ProcessVolumeQuotas.
            var volumesToEnableQuota = (request.Target.Type == RollbackTargetType.Instant) ? new List<System.Tuple<IVolumeImage, QuotaState>>() : null;

            // Auto-partitioning replaces any user-supplied volume map: PartitionAndResize refills
            // it with the volumes created or matched on the target, so the clear must happen
            // before that call.
            if (request.AutoPartitionInputs != null && request.AutoPartitionInputs.TargetDiskNumbers.Count > 0)
            {
                request.SourceTargetVolumesMap.Clear();
                request.EnableInstant = false; // Instant recovery is not compatible with auto partitioning
                request.ForceDismount = true; // Force Dismount should be true for Auto Partition
                autoPartitionedVolumes = PartitionAndResize(request, volumesToEnableQuota, jobId, agentClient);
            }

            // Raw disk mapping turns off instant recovery as well, independently of the
            // auto-partition branch above, whose call may itself have added disk entries.
            if (request.SourceTargetDisksMap != null && request.SourceTargetDisksMap.Count > 0)
            {
                request.EnableInstant = false; // instant recovery is not compatible with raw disk rollback
            }

            // Instant here is the target type, separate from the EnableInstant setting changed
            // above; ForceDismount is set before the loop so that every flag set composed below
            // includes it.
            if (request.Target.Type == RollbackTargetType.Instant)
            {
                request.ForceDismount = true; // Force Dismount should be true for Instant
            }

            foreach (KeyValuePair<string, VolumeName> volume in request.SourceTargetVolumesMap)
            {
                // Swap entries have no image to roll back; they only matter to the boot-fix
                // request.
                if (IsSwapVolume(volume.Key))
                {
                    continue;
                }

                // SingleOrDefault also throws if two images share the id, so a map key must name
                // exactly one image of the recovery point.
                IVolumeImage volumeImage = recoveryPoint.VolumeImages.SingleOrDefault(x => x.Id == volume.Key);
                if (volumeImage == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.VolumeImageHasNotBeenFound, volume.Key));
                }

                VolumeName targetvolume = volume.Value;

                //Current epoch number of given volume image.
                uint epoch = volumeImage.EpochNumber;

                // New epoch is the highest epoch among all images of the same agent and driver
                // volume, plus NewEpochStep; the images come from every cloud recovery point of
                // the job agent when triggered from the cloud, or from local storage otherwise.
                // For example, epochs 3, 8 and 12 give 112. Max throws if the query finds no
                // image.
                uint newEpoch = request.IsTriggeredFromCloud
                    ? _recoveryPointsProvider.QueryCloudRecoveryPoints(jobAgentId).Values.SelectMany(x => x.VolumeImages.Where(vi => vi.AgentId == volumeImage.AgentAssociation.AgentId && vi.DriverVolumeId == volumeImage.DriverVolumeId)).Max(vi => vi.EpochNumber) + NewEpochStep
                    : _recoveryPointsProvider.FindVolumeImages(vi => vi.AgentId == volumeImage.AgentAssociation.AgentId && vi.DriverVolumeId == volumeImage.DriverVolumeId).Max(vi => vi.EpochNumber) + NewEpochStep;
                    
                // New partitions count as created only when PartitionAndResize returned at least
                // one partition; that forces OverwriteChanges instead of a delta or roll-forward
                // mode.
                RollbackFlags rollbackFlags = ComposeRollbackFlags(request, volumeImage, targetvolume, targetMetadata, autoPartitionedVolumes != null && autoPartitionedVolumes.Any());

                // The source disk is the one holding the volume's first disk number; with no disk
                // numbers, FirstOrDefault yields 0 and disk 0 is looked up. A null result later
                // gives PartitionStyle.Unknown.
                Disk diskMetadata = volumeImage.Metadata.Disks.SingleOrDefault(x => x.DiskNumber == volumeImage.VolumeMetadata.DiskNumbers.FirstOrDefault());

                var includePreviousWrites = false;

                // The returned list holds only partitions that required shrinking, so a match here
                // always sets IncludePreviousWrites and also disables quotas on the target volume.
                if (autoPartitionedVolumes != null)
                {
                    RollbackPartition autoPartitionedVolume = autoPartitionedVolumes.FirstOrDefault(x => x.SourceVolumeId == volume.Key);
                    if (autoPartitionedVolume != null)
                    {
                        _logger.Debug("Volume {0} was shrunk, so setting flag to include previous writes to {1}", volume.Key, autoPartitionedVolume.RequiresShrinking);
                        includePreviousWrites = autoPartitionedVolume.RequiresShrinking;
                        rollbackFlags |= RollbackFlags.DisableQuotasOnVolumeToRollback;
                    }
                }

                // A target volume unknown to the agent metadata gets an empty driver id.
                Volume targetVolumeMetadata = targetMetadata.Volumes.SingleOrDefault(x => x.Name == targetvolume);
                Guid? driverId = targetVolumeMetadata == null ? Guid.Empty : targetVolumeMetadata.DriverId;
                string imageFile = _minAgentVersionSupportsNewVolumeImageIdFormat <= targetMetadata.Version || _debugAgentVersionSupportsNewVolumeImageIdFormat == targetMetadata.Version ? volumeImage.Id : volumeImage.Id.Split('#').Last();
                ShadowCopyFilesCollection shadowCopyFiles = volumeImage.ReadCustomMetadata<ShadowCopyFilesCollection>("shadowCopyFiles");
                // StartEpoch tries delta rollback first, then roll-forward, and falls back to 0
                // when neither applies.
                var volumeRollbackSpecification = new VolumeRollbackSpecification
                {
                    EnableInstant = request.EnableInstant,
                    ImageFile = imageFile,
                    VolumeName = targetvolume,
                    Epoch = epoch,
                    NewEpoch = newEpoch,
                    Flags = rollbackFlags,
                    IncludePreviousWrites = includePreviousWrites,
                    SourceVolumeName = volumeImage.VolumeName.ToString(),
                    SourceVolumeCapacity = volumeImage.VolumeMetadata.RawCapacity,
                    CoreCallbackConfiguration = callbackConfiguration,
                    UsedCapacity = volumeImage.VolumeMetadata.UsedCapacity,
                    StartEpoch = IsEligibleForDeltaRollback(volumeImage, targetvolume, targetMetadata)
                        ? GetStartEpochNumberForDeltaRollback(volumeImage, targetvolume, targetMetadata)
                            : IsEligibleForRollForward(volumeImage, targetvolume, targetMetadata)
                            ? GetStartEpochNumberForRollForward(volumeImage, targetvolume, targetMetadata)
                            : 0,
                    RrcAutopartitioning = autoPartitionedVolumes != null,
                    DriverVolumeId = driverId.HasValue ? driverId.Value : Guid.Empty,
                    SourceVolumeFileSystem = volumeImage.VolumeMetadata.FileSystem,
                    SourceVolumePartitionStyle = diskMetadata == null ? PartitionStyle.Unknown : diskMetadata.PartitionStyle,
                    IsNotSuitableForVss = volumeImage.VolumeMetadata.IsNotSuitableForVss,
                    ShadowCopyFiles = shadowCopyFiles,
                    SourceVolumePartitionType = volumeImage.VolumeMetadata.PartitionType
                };

                _logger.Debug("Added volume rollback specification {0}:{1} ({2}) ({3})", volumeImage.Id, newEpoch, volume.Value.GuidName, volumeRollbackSpecification.Flags);
                rollbackRequest.Volumes.Add(volumeRollbackSpecification);
            }

            // Logged after the loop so that entries added by auto-partitioning, swap included,
            // appear too.
            foreach (var pair in request.SourceTargetVolumesMap)
            {
                _logger.Info("Source/Target map for rollback: {0} - {1}", pair.Key, pair.Value.GuidName);
            }

            // Disk specifications are appended only after all volume specifications.
            if (request.SourceTargetDisksMap.Any())
            {
                AppendRollbackRequestForDisks(request, rollbackRequest, recoveryPoint, targetMetadata);
            }

            // Null unless the target is Instant and a system volume was found; see
            // CreateFixBootRequest.
            rollbackRequest.FixBootRequest = CreateFixBootRequest(request, recoveryPoint);

            // Runs after all volume specifications exist, because it edits their flags and quota
            // states in place.
            if (volumesToEnableQuota != null)
            {
                ProcessVolumeQuotas(volumesToEnableQuota, recoveryPoint, rollbackRequest.Volumes);
            }
        }

        /// <summary>
        /// Acts only for Instant targets. It appends the agent's log to the shared BMR output file
        /// under the common application data folder, preceded by a dashed header with the agent
        /// host and the recovery point id. Other target types leave the file untouched.
        /// </summary>
        public void GetBmrAgentLog(RollbackJobRequest request, IAgentClient agentClient)
        {
            if (request.Target.Type == RollbackTargetType.Instant)
            {
                string bmrPerfLogFilename = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AppRecovery", "Logs"), WhiteLabelStrings.BMROutputLogFile);

                try
                {
                    // The writer opens in append mode, so logs from successive recoveries
                    // accumulate in one file.
                    using (StreamReader sr = new StreamReader(agentClient.GetLog()))
                    using (StreamWriter sw = new StreamWriter(bmrPerfLogFilename, true))
                    {
                        sw.Write(new string('-', 30));
                        sw.Write("BMR machine IP : {0}", agentClient.Uri.Host);
                        sw.WriteLine(new string('-', 42));
                        sw.Write(new string('-', 2));
                        sw.Write("Recovery point ID: {0}", request.RecoveryPointId);
                        sw.WriteLine(new string('-', 2) + "\n");

                        while (!sr.EndOfStream)
                        {
                            // Read can fill fewer than BufferChunkSize characters; the unused
                            // slots stay '\0' and Trim removes them, so a final read of 1200
                            // characters writes only those 1200. Trim also strips any NULs at
                            // either end of real data.
                            char[] buffer = new char[BufferChunkSize];
                            sr.Read(buffer, 0, BufferChunkSize);
                            sw.Write(new string(buffer).Trim('\0')); //Cutting of \0 that may be added to buffer.
                        }
                    }

                    _logger.Debug("BMR log of {0} machine has been added.", agentClient.Uri.Host);
                }
                catch (WCFClientBase.ClientServerErrorException ex)
                {
                    // An agent whose service lacks the log method shows up as
                    // MissingMethodException or NotImplementedException inside the client error;
                    // that case is only logged as a warning, and any other server error
                    // propagates.
                    if (ex.InnerException is MissingMethodException || ex.InnerException is NotImplementedException)
                    {
                        _logger.WarnException(ex, "The version of the Boot CD or Live DVD is too old and not supports getting BMR logs.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the boot and system target volumes by walking the volume map; either can be
        /// null. The walk stops once both are found, so later entries are not seen; before that, a
        /// later match overwrites an earlier one. First throws if a non-swap key has no image.
        /// </summary>
        private static Tuple<VolumeName, VolumeName> FindBootAndSystemVolumes(RollbackJobRequest request, IRecoveryPoint recoveryPoint)
        {
            VolumeName esp = null;
            VolumeName bootVolume = null;
            VolumeName systemVolume = null;

            foreach (KeyValuePair<string, VolumeName> kvp in request.SourceTargetVolumesMap)
            {
                if (IsSwapVolume(kvp.Key))
                {
                    continue;
                }

                IVolumeImage volume = recoveryPoint.VolumeImages.First(x => x.Id == kvp.Key);

                if (volume.VolumeMetadata.IsBoot)
                {
                    _logger.Debug("Boot volume on target is {0}", kvp.Value);
                    bootVolume = kvp.Value;
                }

                // On Linux a system volume must also be mounted at "/"; other systems use the
                // IsSystem flag alone.
                bool isSystemVolume = volume.VolumeMetadata.IsSystem
                    && (!volume.Metadata.OSVersion.IsLinux() || volume.VolumeMetadata.MountPoints.Contains("/"));
                if (isSystemVolume)
                {
                    _logger.Debug("System volume on target is {0}", kvp.Value);
                    systemVolume = kvp.Value;
                }

                // A volume of partition type 239 on a UEFI source is remembered only as the last
                // fallback for the system volume, and only if the walk reached it before stopping.
                if ((int)volume.VolumeMetadata.PartitionType == 239 && volume.Metadata.BiosType == BiosType.Uefi)
                {
                    esp = kvp.Value;
                }

                if (bootVolume != null && systemVolume != null)
                {
                    break;
                }
            }

            // Fallback order is the boot volume when SystemVolumeAsBootable is set, then the UEFI
            // volume above. For example, a UEFI source whose map has no IsSystem volume, with the
            // option off, ends with the type 239 volume.
            if (systemVolume == null && request.SystemVolumeAsBootable)
            {
                systemVolume = bootVolume;
            }

            if (systemVolume == null)
            {
                systemVolume = esp;
            }

            Tuple<VolumeName, VolumeName> result = new Tuple<VolumeName, VolumeName>(bootVolume, systemVolume);

            return result;
        }

        /// <summary>
        /// Builds the boot-repair request only for Instant targets with a known system volume, and
        /// returns null otherwise. OS details come from the metadata of the recovery point's first
        /// volume image. Each non-swap volume with mount points maps its target to the first source
        /// mount point.
        /// </summary>
        private static FixBootRequest CreateFixBootRequest(RollbackJobRequest request, IRecoveryPoint recoveryPoint)
        {
            Tuple<VolumeName, VolumeName> bootAndSystemVolumes = FindBootAndSystemVolumes(request, recoveryPoint);
            VolumeName bootVolume = bootAndSystemVolumes.Item1;
            VolumeName systemVolume = bootAndSystemVolumes.Item2;

            if (systemVolume == null || request.Target.Type != RollbackTargetType.Instant)
            {
                return null;
            }

            // First throws if the recovery point has no volume images.
            AgentMetadata sourceMetadata = recoveryPoint.VolumeImages.First().Metadata;

            // C:\WINDOWS is used as the Windows path when the source metadata carries no OS path.
            var fixBootRequest = new FixBootRequest
            {
                OSArchitecture = sourceMetadata.OSArchitecture,
                OSVersion = sourceMetadata.OSVersion,
                WindowsPath = sourceMetadata.OSPath ?? @"C:\WINDOWS",
                BootVolume = bootVolume,
                SystemVolume = systemVolume,
                SwapVolume = null,
                BiosType = sourceMetadata.BiosType,
                BcdMetadata = GetBcdMetadata(request, recoveryPoint),
                DriveMappings = new DriveLetterMappingDictionary()
            };

            // A swap entry sets SwapVolume; with several, the last one in map order wins.
            foreach (KeyValuePair<string, VolumeName> kvp in request.SourceTargetVolumesMap)
            {
                if (IsSwapVolume(kvp.Key))
                {
                    fixBootRequest.SwapVolume = kvp.Value;
                    continue;
                }

                var rvi = recoveryPoint.VolumeImages.First(x => x.Id == kvp.Key);
                if (rvi != null && rvi.VolumeMetadata != null && rvi.VolumeMetadata.MountPoints != null && rvi.VolumeMetadata.MountPoints.Any())
                {
                    fixBootRequest.DriveMappings.Add(kvp.Value, rvi.VolumeMetadata.MountPoints.First());
                    _logger.Debug("Added drive letter mapping: {0} to {1}", kvp.Value, rvi.VolumeMetadata.MountPoints.First());
                }
            }

            return fixBootRequest;
        }

        /// <summary>
        /// Returns the source BCD metadata with the device paths of the recovery and memory
        /// diagnostic entries rewritten to the target volumes' GUID names. The edits are made on
        /// the object returned by Copy, not on the recovery point's own metadata. Returns null when
        /// the source has none. An entry whose source volume is not found or not mapped keeps its
        /// original path.
        /// </summary>
        private static BcdMetadata GetBcdMetadata(RollbackJobRequest request, IRecoveryPoint recoveryPoint)
        {
            var bcdMetadata = recoveryPoint.VolumeImages.First().Metadata.BcdMetadata;

            if (bcdMetadata != null)
            {
                bcdMetadata = bcdMetadata.Copy();

                if (bcdMetadata.RecoveryVolumeMetadata != null)
                {
                    // The BCD entry stores the source device path, which is matched against each
                    // image's DeviceId to find the image and then its target in the map.
                    var recoveryVolumeImage = recoveryPoint.VolumeImages.FirstOrDefault(x => x.VolumeMetadata.DeviceId == bcdMetadata.RecoveryVolumeMetadata.DeviceDiskPath);
                    if (recoveryVolumeImage != null)
                    {
                        // FirstOrDefault over the map yields a default pair with a null Value when
                        // the image is not mapped, hence the null check.
                        var recoveryVolume = request.SourceTargetVolumesMap.FirstOrDefault(volume => volume.Key == recoveryVolumeImage.Id).Value;
                        if (recoveryVolume != null)
                        {
                            bcdMetadata.RecoveryVolumeMetadata.DeviceDiskPath = recoveryVolume.GuidName;
                        }
                    }
                }

                if (bcdMetadata.MemoryDiagnosticMetadata != null)
                {
                    var memDiagVolumeImage = recoveryPoint.VolumeImages.FirstOrDefault(x => x.VolumeMetadata.DeviceId == bcdMetadata.MemoryDiagnosticMetadata.DeviceDiskPath);
                    if (memDiagVolumeImage != null)
                    {
                        var memDiagVolume = request.SourceTargetVolumesMap.FirstOrDefault(volume => volume.Key == memDiagVolumeImage.Id).Value;
                        if (memDiagVolume != null)
                        {
                            bcdMetadata.MemoryDiagnosticMetadata.DeviceDiskPath = memDiagVolume.GuidName;
                        }
                    }
                }
            }

            return bcdMetadata;
        }

        /// <summary>
        /// Runs the auto-partition workflow. The rollback service plans partitions on the target
        /// disks, CreatePartitionRequest shrinks source images where needed and adjusts sizes, and
        /// the agent creates the partitions. The volume and disk maps of request are then refilled
        /// from the plan and the agent's reply. Returns the planned partitions that required
        /// shrinking.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Ok")]
        private IEnumerable<RollbackPartition> PartitionAndResize(RollbackJobRequest request,
            ICollection<Tuple<IVolumeImage, QuotaState>> volumesToEnableQuota, Guid jobId, IAgentClient agentClient)
        {
            var autoPartitionRequest = new AutoPartitionRequest
            {
                AutoPartitionInputs = request.AutoPartitionInputs,
                RecoveryPointId = request.RecoveryPointId,
                Target = request.Target,
                BaseMountPointPath = request.BaseMountPointPath,
                IsCloudRecoveryPoint = request.IsTriggeredFromCloud,
                SourceAgentId = request.AgentIds.First()
            };

            // The plan result holds the new partitions to create, the existing target volumes to
            // reuse and the whole disks to roll back as raw disks.
            PartitionPlanResult result = _rollbackService.GeneratePartitionPlan(autoPartitionRequest, jobId);
            RollbackDiskCollection partitionPlan = result.NewPartitions;
            // The query is deferred, so it reads the plan's partitions when enumerated, after
            // CreatePartitionRequest may have changed their sizes.
            IEnumerable<RollbackPartition> resizedPartitions = partitionPlan.SelectMany(d => d.Partitions, (d, p) => new { disk = d, partition = p }).Where(a => a.partition.RequiresShrinking).Select(a => a.partition);

            PartitionRequest partitionRequest = CreatePartitionRequest(partitionPlan, volumesToEnableQuota, request.BaseMountPointPath, request.IsTriggeredFromCloud);
            // The agent's reply lists the partitions it attempted, each with the target volume
            // name it got.
            PartitionResponse partitionResponse = agentClient.PartitionDisks(partitionRequest);

            foreach (NewPartition newPartition in partitionResponse.NewPartitions)
            {
                // A partition missing either name is logged and left out of the map, so its volume
                // is not rolled back.
                if (newPartition.TargetVolumeName != null && newPartition.SourceVolumeId != null)
                {
                    request.SourceTargetVolumesMap.Add(newPartition.SourceVolumeId, new VolumeName(newPartition.TargetVolumeName));
                }
                else
                {
                    _logger.Error("Error occurred while creating volume with id {0} and target name {1}. It will be ignored while rollback.",
                    newPartition.SourceVolumeId ?? "(NULL)",
                    newPartition.TargetVolumeName ?? "(NULL)");
                }
            }

            // Dictionary Add throws on a duplicate key, so the plan must not name a source volume
            // both as new and as existing, nor list a disk twice.
            foreach (var partition in result.ExistingVolumes)
            {
                request.SourceTargetVolumesMap.Add(partition.SourceVolumeId, partition.TargetVolumeName);
            }

            // Whole disks chosen by the plan go into the disk map and are handled later by
            // AppendRollbackRequestForDisks.
            foreach (var disk in result.SourceTargetDisks)
            {
                request.SourceTargetDisksMap.Add(disk.SourceDiskImage.SourceVolumeId, disk.DiskName);
            }

            return resizedPartitions;
        }

        /// <summary>
        /// Adds one DiskRollbackSpecification for each entry of SourceTargetDisksMap, keyed by the
        /// image id of the whole-disk image. Flags, driver id and start epoch come from the same
        /// helpers used for volumes, with the target disk treated as a volume that carries the
        /// disk's GUID name.
        /// </summary>
        private void AppendRollbackRequestForDisks(RollbackJobRequest request, StartRollbackRequest rollbackRequest, IRecoveryPoint recoveryPoint, AgentMetadata agentMetadata)
        {
            foreach (var disk in request.SourceTargetDisksMap)
            {
                IVolumeImage volumeImage = recoveryPoint.VolumeImages.SingleOrDefault(x => x.Id == disk.Key);
                if (volumeImage == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.VolumeImageHasNotBeenFound, disk.Key));
                }

                // For cloud jobs, the new epoch is based only on the latest cloud recovery point
                // of the job agent, across all of its images. Locally, it uses the same per agent
                // and driver volume search as for volumes. Either way NewEpochStep is added.
                uint newEpoch = request.IsTriggeredFromCloud
                    ? _recoveryPointsProvider.FindLastCloudRecoveryPoint(request.AgentIds.Single()).VolumeImages.Max(vi => vi.EpochNumber) + NewEpochStep
                    : _recoveryPointsProvider.FindVolumeImages(vi => vi.AgentId == volumeImage.AgentAssociation.AgentId && vi.DriverVolumeId == volumeImage.DriverVolumeId).Max(vi => vi.EpochNumber) + NewEpochStep;
                DiskName targetDisk = disk.Value;
                // The eligibility and flag helpers take volume names, so the disk is passed to
                // them as a VolumeName with only its GUID name set.
                var targetVolume = new VolumeName { GuidName = targetDisk.GuidName };
                Guid? driverId = GetDiskDriverId(agentMetadata, targetDisk);
                

                RollbackFlags rollbackFlags = GetDiskRollbackFlags(request, agentMetadata, volumeImage, targetVolume);

                uint startEpoch;

                // Delta rollback is checked before roll-forward, as in FillRollbackRequest; when
                // neither applies, the start epoch is 0.
                if (IsEligibleForDeltaRollback(volumeImage, targetVolume, agentMetadata))
                {
                    startEpoch = GetStartEpochNumberForDeltaRollback(volumeImage, targetVolume, agentMetadata);
                }
                else if (IsEligibleForRollForward(volumeImage, targetVolume, agentMetadata))
                {
                    startEpoch = GetStartEpochNumberForRollForward(volumeImage, targetVolume, agentMetadata);
                }
                else
                {
                    startEpoch = 0;
                }

                var diskRollbackSpecification = new DiskRollbackSpecification
                {
                    ImageFile = volumeImage.Id,
                    DiskName = targetDisk,
                    Epoch = volumeImage.EpochNumber,
                    Flags = rollbackFlags,
                    SourceDiskCapacity = volumeImage.VolumeMetadata.RawCapacity,
                    StartEpoch = startEpoch,
                    SourceDiskName = volumeImage.VolumeDisplayName,
                    NewEpoch = newEpoch,
                    DriverVolumeId = driverId.HasValue ? driverId.Value : Guid.Empty
                };

                _logger.Debug("Added disk rollback specification {0} ({1}) ({2})", volumeImage.Id, disk.Value, diskRollbackSpecification.Flags);
                rollbackRequest.Disks.Add(diskRollbackSpecification);
            }

            foreach (var pair in request.SourceTargetDisksMap)
            {
                _logger.Info("Source/Target map for rollback: {0} - {1}", pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Composes disk flags with createNewPartitions false, so OverwriteChanges is set only when
        /// neither roll-forward nor delta rollback applies.
        /// </summary>
        private RollbackFlags GetDiskRollbackFlags(RollbackJobRequest request, AgentMetadata agentMetadata, IVolumeImage volumeImage, VolumeName diskAsVolume)
        {
            var createNewPartitions = false;

            RollbackFlags rollbackFlags = ComposeRollbackFlags(request, volumeImage, diskAsVolume, agentMetadata, createNewPartitions);
            return rollbackFlags;
        }

        /// <summary>
        /// Builds the flag set for one volume or disk. NoAutoSSPCheck is always set; the rest
        /// follow the request settings, the rollback mode, whether the effective source agent
        /// differs from the target, and the image's platform. For example, a local job with
        /// ForceDismount on, EnableInstant off and no delta or roll-forward eligibility gives
        /// NoAutoSSPCheck, ForceDismount, DisableInstantRollback and OverwriteChanges.
        /// PartialRollback is added if the target is another machine and not Instant.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
        private RollbackFlags ComposeRollbackFlags(RollbackJobRequest request, IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata targetAgentMetadata, bool createNewPartitions)
        {
            var rollbackFlags = RollbackFlags.None;

            rollbackFlags |= RollbackFlags.NoAutoSSPCheck;

            if (request.IsTriggeredFromCloud)
            {
                rollbackFlags |= RollbackFlags.DisableNetworkOnReboot;
            }

            if (request.ForceDismount)
            {
                rollbackFlags |= RollbackFlags.ForceDismount;
            }

            if (!request.EnableInstant)
            {
                rollbackFlags |= RollbackFlags.DisableInstantRollback;
            }

            // New partitions force a full overwrite; otherwise roll-forward is checked before
            // delta rollback.
            if (createNewPartitions)
            {
                //It means that we have to do a full rollback because target machine has blank drive that will be partitioned
                rollbackFlags |= RollbackFlags.OverwriteChanges;
            }
            else
            {
                if (IsEligibleForRollForward(volumeImage, targetVolume, targetAgentMetadata))
                {
                    rollbackFlags |= RollbackFlags.ForceRollFwd;
                }
                else if (IsEligibleForDeltaRollback(volumeImage, targetVolume, targetAgentMetadata))
                {
                    // Delta rollback adds CompareSignatures only for Linux or virtual machine
                    // images; other delta cases add no mode flag.
                    if (volumeImage.Metadata.OSVersion.IsLinux() || volumeImage.Metadata is AgentMetadataVirtualMachine)
                    {
                        rollbackFlags |= RollbackFlags.CompareSignatures;
                    }
                }
                else
                {
                    rollbackFlags |= RollbackFlags.OverwriteChanges;
                }
            }

            // The effective source agent starts as the job's single agent and may be replaced
            // below; it decides PartialRollback.
            Guid sourceAgentId = request.AgentIds.Single();

            // For this repository type, the agent is looked up in the repository's agent group and
            // replaced by its RealId; without a matching entry, the job agent id is kept.
            if (volumeImage.RepositoryInfo.RepositoryType == RepositoryType.MsExchangeJobArchive)
            {
                var repo = _repositoriesProvider.AllRepositories[volumeImage.RepositoryId] as IBackupRepository;
                if (repo != null)
                {
                    var fromRepoAgent = repo.AgentsGroupInfo.Agents.FirstOrDefault(x => x.Id == sourceAgentId);
                    if (fromRepoAgent != null)
                    {
                        sourceAgentId = fromRepoAgent.RealId;
                    }
                }
            }

            IAgent agent;

            if (_agentsProvider.AllAgents.TryGetValue(sourceAgentId, out agent))
            {
                // For a cluster agent, the image metadata's agent id is used. When that id differs
                // from the target, it is swapped for the target only if the target is a node of
                // the cluster and the source and target volumes have the same serial number.
                if (agent.MachineFlags.HasFlag(MachineFlags.ClusterAgent))
                {
                    sourceAgentId = volumeImage.Metadata.AgentId; // cluster VMs are backup up with phantom/replication, so we need the actual source in this case

                    if (sourceAgentId != request.Target.AgentId)
                    {
                        var clusterAgent = (IClusterAgent)agent;
                        bool sourceIsActiveNode = clusterAgent.ClusterNodeAgents.FirstOrDefault(x => x.Id == request.Target.AgentId) != null;

                        Volume targetVolume2 = targetAgentMetadata.Volumes.FirstOrDefault(x => x.Name == targetVolume);
                        bool enableAlternateRollback = sourceIsActiveNode && targetVolume2 != null && volumeImage.VolumeMetadata.SerialNumber == targetVolume2.SerialNumber; // in case of recover to active node it is better to split replication & rollback

                        if (enableAlternateRollback)
                        {
                            sourceAgentId = request.Target.AgentId; // rollback for cluster VM from active node only
                        }
                    }
                }
            }

            // Rolling back to a machine other than the effective source marks the rollback
            // partial, except for Instant targets.
            if (sourceAgentId != request.Target.AgentId && !(request.Target.Type == RollbackTargetType.Instant))
            {
                rollbackFlags |= RollbackFlags.PartialRollback;
            }
            
            // Images whose header metadata describes an ESX virtual machine get SetVmBoid.
            if (volumeImage.Header.Metadata is AgentMetadataEsxVirtualMachine)
            {
                rollbackFlags |= RollbackFlags.SetVmBoid;
            }

            VolumeImageSummaryInfo summaryInfo = volumeImage.GetSummaryInfo();
            // Added only for Instant targets restoring NTFS volumes of Windows 10 or 11 images; a
            // null summary skips it.
            if (summaryInfo != null && summaryInfo.FileSystem == FileSystemType.NTFS && request.Target.Type == RollbackTargetType.Instant && (volumeImage.Metadata.OSVersion == OperatingSystemFamily.Windows11 || volumeImage.Metadata.OSVersion == OperatingSystemFamily.Windows10))
            {
                rollbackFlags |= RollbackFlags.FixAADSharedPacket;
            }

            _logger.Debug("Composed the following rollback flags for target volume '{0}': '{1}'", targetVolume, rollbackFlags);
            return rollbackFlags;
        }

        /// <summary>
        /// Delegates to the delta rollback helper; its result becomes StartEpoch when delta
        /// rollback applies.
        /// </summary>
        private uint GetStartEpochNumberForDeltaRollback(IVolumeImage volumeImage, VolumeName targetvolume, AgentMetadata agentMetadata)
        {
            return _deltaRollbackHelper.GetStartEpochNumberForDeltaRollback(volumeImage, targetvolume, agentMetadata);
        }

        /// <summary>
        /// Delegates to the delta rollback helper; its result becomes StartEpoch when roll-forward
        /// applies and delta rollback does not.
        /// </summary>
        private uint GetStartEpochNumberForRollForward(IVolumeImage volumeImage, VolumeName targetvolume, AgentMetadata agentMetadata)
        {
            return _deltaRollbackHelper.GetStartEpochNumberForRollForward(volumeImage, targetvolume, agentMetadata);
        }

        /// <summary>
        /// Delegates to the delta rollback helper; a true result makes ComposeRollbackFlags choose
        /// ForceRollFwd.
        /// </summary>
        private bool IsEligibleForRollForward(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata agentMetadata)
        {
            return _deltaRollbackHelper.IsEligibleForRollForward(volumeImage, targetVolume, agentMetadata);
        }

        /// <summary>
        /// Delegates to the delta rollback helper; it decides both the delta start epoch and the
        /// CompareSignatures branch.
        /// </summary>
        private bool IsEligibleForDeltaRollback(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata agentMetadata)
        {
            return _deltaRollbackHelper.IsEligibleForDeltaRollback(volumeImage, targetVolume, agentMetadata);
        }

        /// <summary>
        /// First shrinks each source image whose planned partition requires shrinking and corrects
        /// the planned size from the result. It then turns every planned partition into a
        /// CreatePartition for the agent, disk by disk. On GPT disks of non-Linux sources it also
        /// inserts an MSR partition before the first primary partition. Sizes are written back into
        /// the plan objects, which the caller's deferred query reads later.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Ok")]
        private PartitionRequest CreatePartitionRequest(IEnumerable<RollbackDisk> partitionPlan, ICollection<Tuple<IVolumeImage, QuotaState>> volumesToEnableQuota,
            string baseMountPointPath, bool isTriggeredFromCloud)
        {
            IEnumerable<RollbackPartition> resizedPartitions = partitionPlan.SelectMany(disk => disk.Partitions, (disk, partition) => new { disk = disk, partition = partition }).Where(a => a.partition.RequiresShrinking).Select(a => a.partition);

            foreach (RollbackPartition partition in resizedPartitions)
            {
                _logger.Debug("Getting volume image for volume image ID {0}", partition.SourceVolumeId);
                // Local and cloud images are looked up through different provider calls; a missing
                // image aborts with InvalidDataException.
                var sourceVolumeImage = !isTriggeredFromCloud
                    ? _recoveryPointsProvider.FindVolumeImage(partition.SourceVolumeId)
                        : _recoveryPointsProvider.FindCloudVolumeImage(partition.SourceVolumeId);

                if (sourceVolumeImage == null)
                {
                    throw new InvalidDataException(RollbackLocalization.SourceVolumeCouldNotBeFound);
                }

                // This is the number of bytes the plan wants removed; for example, an original
                // size of 500 GB planned at 300 GB allows a 200 GB reduction.
                ulong allowedSpaceReduction = partition.OriginalSize - partition.Size;

                ulong actualReclaimedSpace;
                ulong newWritableCapacity;
                // The key tells the shrink call whether quota tracking is wanted, which is the
                // case only for Instant targets. A Value other than Disabled afterwards is
                // recorded so that the quota state can be passed on later.
                C5.KeyValuePair<bool, QuotaState> quotaState = new C5.KeyValuePair<bool, QuotaState>(volumesToEnableQuota != null, QuotaState.Disabled);
                _rollbackService.ShrinkVolumeForRollback(sourceVolumeImage, allowedSpaceReduction, baseMountPointPath,
                    out actualReclaimedSpace, out newWritableCapacity, quotaState, partition.RequiresShrinkAbilityCheck, null);

                if (volumesToEnableQuota != null && quotaState.Value != QuotaState.Disabled)
                {
                    volumesToEnableQuota.Add(new Tuple<IVolumeImage, QuotaState>(sourceVolumeImage, quotaState.Value));
                }

                // The header's writable capacity after shrinking is the size the image can
                // actually provide.
                VolumeImageHeader replayHeader = sourceVolumeImage.ReadHeader();
                ulong newWritableCapacityFromHeader = replayHeader.ReplayInfo.WritableCapacity;

                // Both checks can change the size. The first lowers it to the header capacity when
                // that is smaller than planned; the second uses the header capacity whenever less
                // than the allowed space was reclaimed. For example, planned 300 GB, header 320 GB
                // and 180 GB reclaimed of 200 give a 320 GB partition.
                if (replayHeader.ReplayInfo.WritableCapacity < partition.Size)
                {
                    _logger.Debug("Volume capacity of the shrunken rolled back volume image is less then planned partition size. New partition will have '{0}' size", newWritableCapacityFromHeader);
                    partition.Size = newWritableCapacityFromHeader;
                }

                if (actualReclaimedSpace < allowedSpaceReduction)
                {
                    _logger.Warn(
                        "Algorithm was unable to reclaim '{0}' bytes from volume image '{1}'. However '{2}' bytes were reclaimed. New partition will have '{3}' size",
                        allowedSpaceReduction,
                        sourceVolumeImage.DisplayName,
                        actualReclaimedSpace,
                        newWritableCapacityFromHeader);
                    partition.Size = newWritableCapacityFromHeader;
                }
            }

            var result = new PartitionRequest();

            foreach (RollbackDisk disk in partitionPlan)
            {
                var partitionsToCreate = new List<CreatePartition>();
                foreach (RollbackPartition partition in disk.Partitions)
                {
                    var newPartition = new CreatePartition
                    {
                        Capacity = partition.Size,
                        DiskNumber = disk.DiskMetadata.DiskNumber,
                        Sequence = partition.Sequence,
                        SourceVolumeId = partition.SourceVolumeId,
                        IsActive = partition.IsActive,
                        PartitionType = partition.PartitionType,
                        PartitionStyle = partition.PartitionStyle,
                        IsSwap = IsSwapVolume(partition.SourceVolumeId)
                    };

                    partitionsToCreate.Add(newPartition);
                }

                // The disk's style is judged by its first partition, and the MSR decision by
                // whether that first partition's source image is non-Linux.
                if (partitionsToCreate.Any() && partitionsToCreate.First().PartitionStyle == PartitionStyle.Gpt)
                {
                    IVolumeImage esp = !isTriggeredFromCloud
                        ? _recoveryPointsProvider.FindVolumeImage(partitionsToCreate.First().SourceVolumeId)
                        : _recoveryPointsProvider.FindCloudVolumeImage(partitionsToCreate.First().SourceVolumeId);

                    if (esp != null && !esp.Metadata.OSVersion.IsLinux())
                    {
                        // The MSR goes before the first partition that is not hidden, EFI, ESP or
                        // swap, and takes its sequence; that partition and all later ones move up
                        // by one. Sequences 1 ESP, 2 data, 3 data become 1 ESP, 2 MSR, 3 data, 4
                        // data. The MSR is appended at the list end, so list order is not sequence
                        // order.
                        CreatePartition firstPrimary = partitionsToCreate.FirstOrDefault(x => x.PartitionType != PartitionType.Hidden && x.PartitionType != PartitionType.EfiSystem && x.PartitionType != PartitionType.Esp && x.PartitionType != PartitionType.Swap);
                        if (firstPrimary != null)
                        {
                            // The MSR size depends on the disk capacity and on whether the source
                            // OS is Windows 10 or older.
                            var msrPartition = new CreatePartition
                            {
                                Capacity = GptHelper.GetMsrPartitionSize(disk.DiskMetadata.Capacity, esp.Metadata.OSVersion.IsWindows10OrOlder()),
                                DiskNumber = disk.DiskMetadata.DiskNumber,
                                Sequence = firstPrimary.Sequence,
                                IsActive = false,
                                PartitionStyle = PartitionStyle.Gpt,
                                PartitionType = PartitionType.Msr
                            };

                            var sequenceUp = partitionsToCreate.Where(x => x.Sequence >= firstPrimary.Sequence).ToList();
                            sequenceUp.ForEach(y => y.Sequence++);
                            partitionsToCreate.Add(msrPartition);
                        }
                    }
                }

                result.PartitionsToCreate.AddRange(partitionsToCreate);
            }

            return result;
        }

        /// <summary>
        /// Runs only for Instant targets. Each source volume in the rollback whose quota was
        /// enabled at backup, and which was not already recorded during shrinking, is mounted
        /// locally; its quota is disabled on the mount and the original state is recorded. Then
        /// every recorded volume with a specification gets DisableQuotasOnVolumeToRollback,
        /// IncludePreviousWrites and the recorded quota state.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Rollback is complex")]
        private void ProcessVolumeQuotas(ICollection<System.Tuple<IVolumeImage, QuotaState>> volumesToEnableQuota,
            IRecoveryPoint recoveryPoint, VolumeRollbackSpecificationsCollection specifications)
        {
            // A volume is selected when its metadata shows a quota that is not disabled, a
            // specification has the same driver volume id, and no recorded entry has its volume
            // name.
            IEnumerable<IVolumeImage> sourceVolumesWithQuotaEnabled = recoveryPoint.VolumeImages
                .Where(v => v.VolumeMetadata.Quota != null &&
                            v.VolumeMetadata.Quota.State != QuotaState.Disabled &&
                            specifications.Any(s => s.DriverVolumeId == v.DriverVolumeId) &&
                            volumesToEnableQuota.All(t => t.Item1.VolumeName != v.VolumeName));

            foreach (IVolumeImage sourceVolumeImage in sourceVolumesWithQuotaEnabled)
            {
                _logger.Warn("Volume '{0}' needs to adjust quota settings before rollback. This indicates that we'll use modified mount point data and take base image after rollback for this volume.", sourceVolumeImage.VolumeName);

                // Extract source file system data on FUSE/ND drive
                string mountPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // Each volume gets its own random directory under the temp path as its mount
                // point.
                Directory.CreateDirectory(mountPath);

                ILocalMount localMount = null;

                // The cleanup runs even if mounting or the quota change throws. It dismounts
                // first, because Directory.Delete without recursion fails on a directory that is
                // not empty.
                using (Disposable.Create(() =>
                {
                    if (localMount != null)
                    {
                        localMount.Dismount();
                        localMount = null;
                    }

                    if (Directory.Exists(mountPath))
                    {
                        Directory.Delete(mountPath);
                    }
                }))
                {
                    // Cloud recovery points mount with the cloud flag; both variants disable
                    // recovery snapshots.
                    localMount = _localMountFactory.MountLocal(sourceVolumeImage, 0,
                        recoveryPoint is ICloudRecoveryPoint
                            ? MountFlags.MountCloud | MountFlags.DisableRecoverySnapshots
                            : MountFlags.NoRecoverySnapshot | MountFlags.DisableRecoverySnapshots,
                        mountPath, "NEGOTIATE", null, CancellationToken.None);

                    IDiskQuotaControl mountedDiskQuotaControl = _diskQuotaControlFactory.Create(localMount.MountedVolumeDisplayName);
                    _logger.Debug("The mount point '{0}' has the quota state: {1}", mountPath, mountedDiskQuotaControl.QuotaState);

                    // Only an enabled quota is changed; it is disabled on the mounted volume, and
                    // the state it had before is recorded with the image.
                    if (mountedDiskQuotaControl.IsEnabled)
                    {
                        _logger.Debug("Disabling the quota for '{0}'", mountPath);
                        mountedDiskQuotaControl.QuotaState = QuotaState.Disabled;

                        volumesToEnableQuota.Add(new Tuple<IVolumeImage, QuotaState>(sourceVolumeImage, mountedDiskQuotaControl.OriginalQuotaState));
                    }
                }
            }

            // Entries are matched to a specification whose SourceVolumeName equals either the
            // display name or the GUID name of the image's volume; entries without a match are
            // dropped.
            var quotaInformation = volumesToEnableQuota
                .Select(q => new { quotaState = q.Item2, volume = specifications.FirstOrDefault(v => q.Item1.VolumeName.DisplayName == v.SourceVolumeName || q.Item1.VolumeName.GuidName == v.SourceVolumeName) })
                .Where(i => i.volume != null);

            foreach (var volumeQuotaEntry in quotaInformation)
            {
                volumeQuotaEntry.volume.Flags |= RollbackFlags.DisableQuotasOnVolumeToRollback;
                volumeQuotaEntry.volume.IncludePreviousWrites = true;
                volumeQuotaEntry.volume.QuotaState = volumeQuotaEntry.quotaState;
            }
        }

        /// <summary>
        /// Finds the target agent volume whose GUID name equals the disk's and returns its driver
        /// id, or Guid.Empty when none exists; more than one match throws.
        /// </summary>
        private static Guid? GetDiskDriverId(AgentMetadata agentMetadata, DiskName targetdisk)
        {
            Volume volume = agentMetadata.Volumes.SingleOrDefault(x => x.Name.GuidName == targetdisk.GuidName);
            Guid? driverId = volume == null ? Guid.Empty : volume.DriverId;
            return driverId;
        }

        /// <summary>
        /// Uses an ordinal, case-insensitive test, so "swap", "Swap" and "SWAP" all match and
        /// nothing else does.
        /// </summary>
        private static bool IsSwapVolume(string volumeName)
        {
            return string.Compare(volumeName, SwapVolumeName, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
