/*
 * Runs an Oracle integrity check over one recovery point as a parent background job. During
 * initialization it reads the recovery point, picks the volume images that hold Oracle databases
 * or their Oracle homes, and creates one child job per database that has data files, giving each
 * child the paths of its data files and Oracle home as they will appear under this job's local
 * mount folder. When run, it mounts those volumes, starts every child in parallel, waits for all
 * of them and dismounts in a finally block. It then scans the stored check results of every
 * database in the recovery point and throws if any failed. Child job changes are rolled up into
 * this job's progress and rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Mounts;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
    [BackgroundJobStaticInfo(BackgroundJobType.OracleIntegrityCheck, IsCancelable = true, JobProgressUnitName = "blocks")]
    public class OracleIntegrityCheckJob : ParentBackgroundJob, IOracleIntegrityCheckJob
    {
        /// <summary>
        /// Root of all local mounts; each job mounts under a subfolder named by its Id, then a
        /// per-volume subfolder chosen by LocalMountService. MountVolumes and
        /// CreateChildJobRequestForDatabase both build paths from this layout, so they must stay in
        /// step.
        /// </summary>
        private const string MountPointsPath = @"C:\ProgramData\RalriDor\MountPoints\";

        #region Private data

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set by InitializeJobInternal before CreateChildJobs reads it; MountVolumes mounts
        /// exactly this list.
        /// </summary>
        private List<IVolumeImage> _volumeImagesToMount;

        private IRecoveryPoint _recoveryPoint;

        /// <summary>
        /// Serializes OnChildJobChanged, since child jobs started in parallel can raise changes at
        /// the same time.
        /// </summary>
        private readonly object _jobDetailsUpdateGate = new object();
        /// <summary>
        /// Holds only mounts whose Mount call returned, so DismountVolumes undoes just those.
        /// </summary>
        private readonly List<ILocalMount> _mountedVolumes = new List<ILocalMount>();

        #endregion

        #region Constructors

        public OracleIntegrityCheckJob(OracleIntegrityCheckJobRequest request)
            : base(request)
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Casts the base request to this job's request type; the cast throws if the base holds
        /// another type.
        /// </summary>
        public new OracleIntegrityCheckJobRequest Request
        {
            get { return (OracleIntegrityCheckJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IOracleService OracleService { get; set; }

        [ExternalDependency]
        public ILocalMountFactory LocalMountFactory { get; set; }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }

        #endregion

        #region IBackgroundJob overrides

        /// <summary>
        /// Built on every access, fetching the recovery point again to supply its display name for
        /// event details.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                return ReportingComponentsFactory.CreateOracleIntegrityCheckJobReportingComponent(
                    this,
                    RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false).DisplayName);
            }
        }

        #endregion

        #region BackgroundJob overrides

        protected override Action JobActionInternal => Check;

        /// <summary>
        /// Order matters: _recoveryPoint must be set before GetVolumeImagesToMount runs, and
        /// _volumeImagesToMount before CreateChildJobs, since each reads the field set by the step
        /// before it.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            Ended += UpdateRateHandler;
            Changed += UpdateRateHandler;

            _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
            _volumeImagesToMount = GetVolumeImagesToMount();

            Phase = OracleLocalization.JobPhasePending;
            Summary = SafeFormatter.Format(
                OracleLocalization.Culture, OracleLocalization.OracleDatabaseVerifyChecksJob, _recoveryPoint.DisplayName);

            CreateChildJobs();
        }

        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            lock (_jobDetailsUpdateGate)
            {
                var jobs = ChildJobs.ToArray();

                // Percent-based units average the children's percentages. Example: children at 40%
                // and 150% count as 40 and 100, giving 140 / 2 = 70 by integer division. Children
                // with unit None are left out, and if none remain, progress is 100.
                if (WorkUnit == JobProgressUnit.Percent ||
                    WorkUnit == JobProgressUnit.DataBlocks)
                {
                    TotalWork = 100;
                    var availableChildJobs = jobs.Where(job => job.WorkUnit != JobProgressUnit.None).ToArray();

                    Progress = (ulong)(availableChildJobs.Length == 0
                        ? 100
                        : availableChildJobs.Sum(
                            i => (int)Math.Min(100, i.PercentProgress)) / availableChildJobs.Length);
                }
                else
                {
                    // Other units add up the children's absolute work and progress.
                    TotalWork = (ulong)jobs.Sum(job => (long)job.TotalWork);
                    Progress = (ulong)jobs.Sum(job => (long)job.Progress);
                }
            }
        }

        #endregion

        #region Private methods

        private void Check()
        {
            Phase = SafeFormatter.Format(OracleLocalization.Culture,
                OracleLocalization.PhasePerformingOracleIntegrityCheck, _recoveryPoint.DisplayName);

            try
            {
                MountVolumes();

                // All children are started concurrently; each runs on its own Task, which is
                // awaited below.
                Parallel.ForEach(ChildJobs, job => job.StartJob());

                // With the job's token canceled, WaitAll throws OperationCanceledException; a
                // faulted child makes it throw as well. Either way the finally block still
                // dismounts.
                Task.WaitAll(ChildJobs.Select(x => x.Task).ToArray(), CancellationToken);
            }
            finally
            {
                DismountVolumes();
            }
            // Reached only when waiting finished without an exception. It judges the outcome from
            // the stored database check results, not from the child tasks.
            ThrowExceptionInIntegrityCheckFailed();

            // Registered only after the result check passed, so agents are told of the check only
            // when it did not throw.
            Ended += (_, __) =>
                Request.AgentIds.ForEach(
                    guid => OracleService.OnOracleIntegrityChecked(guid, Request.IsNightlyJob));
        }

        /// <summary>
        /// Reads each header once. Example: volume D holds a database whose home is on C, giving
        /// [D, C]; a second database on D with its home on C adds nothing.
        /// </summary>
        private List<IVolumeImage> GetVolumeImagesToMount()
        {
            List<IVolumeImage> volumeImagesToMount = new List<IVolumeImage>();
            var volumeImagesToCheck = _recoveryPoint.VolumeImages;
            foreach (var volume in volumeImagesToCheck)
            {
                var header = volume.ReadHeader();
                var components = header.VolumeImageComponents;
                // Takes each volume that holds databases, plus the volume holding each database's
                // home when the recovery point has one. Duplicates are matched by volume name,
                // ignoring case.
                if ((components.OracleComponents != null) && components.HasOracleDatabases)
                {
                    if (!volumeImagesToMount.Any(x => string.Equals(x.VolumeName.ToString(), volume.VolumeName.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        volumeImagesToMount.Add(volume);
                    }
                    var databasesToCheck = components.OracleComponents.Databases;
                    foreach (var oracleDatabase in databasesToCheck)
                    {
                        var oracleHomePath = oracleDatabase.OracleHomePath;
                        // Can be null when no mount point prefixes the home path; the data volume
                        // is still kept.
                        var oracleHomeVolumeImage = GetVolumeImageFromPath(_recoveryPoint, oracleHomePath);
                        if (oracleHomeVolumeImage != null && !volumeImagesToMount.Any(x => string.Equals(x.VolumeName.ToString(), oracleHomeVolumeImage.VolumeName.ToString(), StringComparison.OrdinalIgnoreCase)))
                        {
                            volumeImagesToMount.Add(oracleHomeVolumeImage);
                        }
                    }
                }
            }

            return volumeImagesToMount;
        }

        /// <summary>
        /// Longest-prefix match of the path against all mount points, on whole folder names. With mount
        /// points "C:" and "C:\ORA", the path "C:\ORA\HOME" resolves to "C:\ORA" and "C:\ORA2\HOME" to "C:".
        /// Returns null when nothing matches.
        /// </summary>
        private static IVolumeImage GetVolumeImageFromPath(IRecoveryPoint recoveryPoint, string path)
        {
            // Trailing slashes are removed from every mount point, so "C:\" becomes "C:" and the
            // boundary check below works on whole folder names.
            var mountPointsToVolumes = new Dictionary<string, IVolumeImage>();
            foreach (IVolumeImage volumeImage in recoveryPoint.VolumeImages)
            {
                var volume = GetVolumeFromVolumeImage(volumeImage);
                if (volume.MountPointsSpecified)
                {
                    foreach (string mountPoint in volume.MountPoints)
                    {
                        mountPointsToVolumes.Add(mountPoint.TrimEnd('\\', '/'), volumeImage);
                    }
                }
            }
            
            var pair = mountPointsToVolumes
                .Where(x => path.StartsWith(x.Key, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == x.Key.Length || path[x.Key.Length] == '\\' || path[x.Key.Length] == '/'))
                .OrderByDescending(x => x.Key.Length)
                .Select(x => x.Value)
                .FirstOrDefault();
            return pair;
        }

        private static Replay.Common.Contracts.Metadata.Storage.Volume GetVolumeFromVolumeImage(IVolumeImage volumeImage)
        {
            var header = volumeImage.ReadHeader();
            // Picks the volume entry in the header metadata whose GUID name equals the image's
            // own; Single throws if there are none or more than one.
            var volume = header.Metadata.Volumes.Single(x => x.Name.GuidName == header.Name.GuidName);
            return volume;
        }

        /// <summary>
        /// A volume gets child jobs only if its header has Oracle components. Each database yields
        /// at most one child and is skipped when its request comes back null.
        /// </summary>
        private void CreateChildJobs()
        {
            foreach (var volumeImage in _volumeImagesToMount)
            {
                VolumeImageHeader header = volumeImage.ReadHeader();
                OracleComponents oracleComponents = header.VolumeImageComponents.OracleComponents;

                // Volumes added only because they hold an Oracle home can end up here and get no
                // child job.
                if (oracleComponents == null)
                {
                    _logger.Debug("Skip checking volume '{0}' because volume header does not contain Oracle components!", volumeImage.VolumeName.ToString());
                    continue;
                }

                if (oracleComponents.Databases.Any())
                {
                    foreach (var oracleDatabase in oracleComponents.Databases)
                    {
                        OracleDatabaseIntegrityCheckJobRequest request = CreateChildJobRequestForDatabase(oracleDatabase, volumeImage);
                        if (request == null)
                        {
                            continue;
                        }
                        var job = (IOracleDatabaseIntegrityCheckJob)BackgroundJobInstanceBuilder.CreateJob(request);
                        AddChildJob(job);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a child job request for a database inside a volume image.
        /// Returns null if database contains no data files so does not need integrity check, or if
        /// its Oracle home is on no volume of the recovery point so dbv cannot be run.
        /// </summary>
        private OracleDatabaseIntegrityCheckJobRequest CreateChildJobRequestForDatabase(OracleDatabase database, IVolumeImage volumeImage)
        {
            // Same service call as in MountVolumes, so the folders handed to children match where
            // the volumes are mounted.
            var volumesMountPoints = LocalMountService.GetSubdirectoriesForVolumeImagesToMount(_volumeImagesToMount);
            // Paths are upper-cased invariantly, and every occurrence of the upper-cased volume
            // name is removed before the rest is joined under the mount folder.
            var volumeImageFolder = volumeImage.VolumeName.ToString().ToUpper(CultureInfo.InvariantCulture);
            var mountPointBasePath = Path.Combine(MountPointsPath, Id.ToString(), volumesMountPoints[volumeImage]);

            OracleDataFileToCheckCollection dataFilesToCheck = new OracleDataFileToCheckCollection();
            foreach (var dataFile in database.DataFiles)
            {
                var dataFilePathUpper = dataFile.Path.ToUpper(CultureInfo.InvariantCulture);
                var dataFilePathRelative = dataFilePathUpper.Replace(volumeImageFolder, string.Empty);
                var dataFilePathInMountedVolume = Path.Combine(mountPointBasePath, dataFilePathRelative);
                dataFilesToCheck.Add(new OracleDataFileToCheck
                {
                    DataFile = dataFile,
                    PathOnMountedVolume = dataFilePathInMountedVolume
                });
            }

            // A database with no data files yields no child job at all.
            if (dataFilesToCheck.IsNullOrEmpty())
            {
                _logger.Debug("Database instance '{0}' does not contain any data files. Skip check!", database.InstanceName);
                return null;
            }

            var recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
            var oracleHomePathUpper = database.OracleHomePath.ToUpper(CultureInfo.InvariantCulture);
            // The lookup ignores case, so upper-casing the path gives the same volume that
            // GetVolumeImagesToMount found.
            var oracleHomeVolumeImage = GetVolumeImageFromPath(recoveryPoint, oracleHomePathUpper);
            if (oracleHomeVolumeImage == null)
            {
                _logger.Debug("Oracle home '{0}' of database instance '{1}' is on no volume of the recovery point. Skip check!", database.OracleHomePath, database.InstanceName);
                return null;
            }

            // The home is resolved under its own volume's mount folder, which can differ from the
            // folder of the data file volume.
            var clientSideMountPoint = Path.Combine(MountPointsPath, Id.ToString(), volumesMountPoints[oracleHomeVolumeImage]);
            var oracleHomePathOnMountedVolume = GetOracleHomeOnMountedVolume(oracleHomePathUpper, clientSideMountPoint);

            // Carries a reference to this parent job together with the recovery point Id, so the
            // child can be tied back to both.
            OracleDatabaseIntegrityCheckJobRequest request = new OracleDatabaseIntegrityCheckJobRequest
            {
                ParentBackgroundJob = this,
                InstanceName = database.InstanceName,
                DatabaseId = database.DatabaseId,
                VolumeImageId = volumeImage.Id,
                DataFiles = dataFilesToCheck,
                OracleHomePathOnMountedVolume = oracleHomePathOnMountedVolume,
                RecoveryPointId = Request.RecoveryPointId
            };

            return request;
        }

        /// <summary>
        /// Repeats the volume lookup for the home to strip the volume name, the same way data file
        /// paths are made relative. The caller has already checked that this lookup is not null.
        /// </summary>
        private string GetOracleHomeOnMountedVolume(string oracleHome, string volumeMountPoint)
        {
            var recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
            var volumeImage = GetVolumeImageFromPath(recoveryPoint, oracleHome);
            var volumeImageFolder = volumeImage.VolumeName.ToString().ToUpper(CultureInfo.InvariantCulture);
            var oracleHomePathRelative = oracleHome.Replace(volumeImageFolder, string.Empty);
            return Path.Combine(volumeMountPoint, oracleHomePathRelative);
        }

        private void MountVolumes()
        {
            var volumesMountPoints = LocalMountService.GetSubdirectoriesForVolumeImagesToMount(_volumeImagesToMount);
            foreach (IVolumeImage volumeImage in _volumeImagesToMount)
            {
                var mountPointBasePath = Path.Combine(MountPointsPath, Id.ToString(), volumesMountPoints[volumeImage]);
                // Every volume is mounted with read-write flags.
                MountVolume(volumeImage, true, mountPointBasePath);
            }
        }

        private void DismountVolumes()
        {
            foreach (var mountedVolume in _mountedVolumes)
                mountedVolume.Dismount();
        }

        /// <summary>
        /// Scans every Oracle volume of the recovery point, not only the mounted ones. It throws on
        /// the first database whose flags equal Failed or that has a recorded last error, and the
        /// message names the recovery point.
        /// </summary>
        private void ThrowExceptionInIntegrityCheckFailed()
        {
            var recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
            var volumesToCheck = recoveryPoint.VolumeImages;
            foreach (var volume in volumesToCheck)
            {
                var oracleComponents = volume.Header.VolumeImageComponents.OracleComponents;
                if (oracleComponents == null)
                    continue;
                var oracleDatabases = oracleComponents.Databases;
                foreach (var oracleDatabase in oracleDatabases)
                {
                    var integrityCheckStatus = oracleDatabase.CheckResults.Flags;
                    if (integrityCheckStatus == OracleCheckFlags.Failed || oracleDatabase.CheckResults.LastError != null)
                    {
                        var message = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleDatabaseVerifyCheckFailed, _recoveryPoint.DisplayName);
                        throw new OracleIntegrityCheckFailedException(message);
                    }
                }
            }
        }
        
        private void MountVolume(IVolumeImage volumeImage, bool mountWritable, string mountPointBasePath)
        {
            var mountFlags = mountWritable ? MountFlags.ReadWrite : MountFlags.ReadOnly;
            // Gets no cancellation token, so canceling the job does not interrupt a mount in
            // progress.
            var mount = LocalMountFactory.MountLocal(volumeImage, 0U, mountFlags, mountPointBasePath, "NEGOTIATE", null, CancellationToken.None);
            mount.Mount();
            // Recorded only after Mount returns, so a mount that threw is never dismounted.
            _mountedVolumes.Add(mount);
        }

        private void UpdateRateHandler(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
        {
            // With no children, the rate keeps its previous value.
            if (ChildJobs.Any())
            {
                Rate = ChildJobs.Sum(x => x.Rate);
            }
        }

        #endregion
    }
}
