using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.Backup.Location;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// Starts the archive jobs: archiving recovery points to a location (also used to copy seed
    /// drives), checking an archive and importing an archive back into repositories. It keeps the
    /// archive settings under the "Backup" configuration name.
    /// </summary>
    public class BackupService : ConfigurableService<BackupServiceConfiguration>, IBackupService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly IBackupHelper _backupHelper;

        public BackupService(IBackgroundJobService backgroundJobService, IBackgroundJobsProvider backgroundJobsProvider, INetworkShareMapper networkShareMapper, IConfigurationService configurationService, IRecoveryPointsProvider recoveryPointsProvider, IRepositoriesProvider repositoriesProvider, ICloudProviderFactory cloudProviderFactory, IBackupHelper backupHelper)
            : base(configurationService, "Backup")
        {
            _backgroundJobService = backgroundJobService;
            _backgroundJobsProvider = backgroundJobsProvider;
            _networkShareMapper = networkShareMapper;
            _recoveryPointsProvider = recoveryPointsProvider;
            _repositoriesProvider = repositoriesProvider;
            _cloudProviderFactory = cloudProviderFactory;
            _backupHelper = backupHelper;
        }

        /// <summary>
        /// Checks the request and queues an archive job for it. Returns the id of the job.
        /// </summary>
        public virtual Guid StartBackup(BackupJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            CleanAndVerifyBackupJobRequest(request);

            var job = _backgroundJobService.PushJobToStart(request);
            Logger.Info("Archive job '{0}' to '{1}' is queued for {2} machine(s)", job.Id, request.Location, request.AgentIds.Count);
            return job.Id;
        }

        /// <summary>
        /// Queues a job that checks the archive at the request's location. Returns the id of the
        /// job.
        /// </summary>
        public virtual Guid StartCheckBackup(CheckBackupJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Location == null)
            {
                throw new ArgumentException(BackupLocalization.NotSpecifiedPathExceptionMessage);
            }

            // Read access is enough to check an archive.
            _backupHelper.VerifyBackupLocation(request.Location, false);
            _backupHelper.VerifyArchiveIsNotEmpty(request.Location);

            var job = _backgroundJobService.PushJobToStart(request);
            Logger.Info("Archive check job '{0}' for '{1}' is queued", job.Id, request.Location);
            return job.Id;
        }

        /// <summary>
        /// Checks the archive at the request's location and queues the job that imports it into
        /// the repositories.
        /// </summary>
        public virtual IBackgroundJob StartRestore(RestoreJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Location == null)
            {
                throw new ArgumentException(BackupLocalization.NotSpecifiedPathExceptionMessage);
            }

            _backupHelper.VerifyRestoreLocation(request.Location, request.IsSeedDrive, CancellationToken.None);

            // Machines without a chosen repository get the one the helper picks for them.
            if (request.AgentsRepositoriesForRestore == null || !request.AgentsRepositoriesForRestore.Any())
            {
                request.AgentsRepositoriesForRestore = _backupHelper.GetAgentsRepositoriesForRestore(request.AgentIds);
            }

            var job = _backgroundJobService.PushJobToStart(request);
            Logger.Info("Archive import job '{0}' from '{1}' is queued", job.Id, request.Location);
            return job;
        }

        /// <summary>
        /// Points a running import at another location, for example when an archive spans several
        /// removable drives and the next one is attached.
        /// </summary>
        public virtual void UpdateRestore(string jobId, BackupLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            Guid id;
            if (!Guid.TryParse(jobId, out id))
            {
                throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.InvalidJobId, jobId));
            }

            var job = _backgroundJobsProvider.ActiveJobs.SingleOrDefault(j => j.Id == id);
            if (job == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.InvalidJobId, jobId));
            }

            var request = job.Request as RestoreJobRequest;
            if (request == null || !(job is IRestoreJob))
            {
                throw new InvalidOperationException(BackupLocalization.InvalidJobType);
            }

            _backupHelper.VerifyRestoreLocation(location, request.IsSeedDrive, CancellationToken.None);
            request.Location = location;
            Logger.Info("Archive import job '{0}' now reads from '{1}'", jobId, location);
        }

        public virtual BackupManifestCollection GetBackupManifests(BackupLocation location)
        {
            _backupHelper.VerifyBackupLocation(location, false);
            return _backupHelper.GetBackupManifests(location);
        }

        public virtual AgentInfoSummaryCollection GetBackupAgents(BackupLocation location)
        {
            _backupHelper.VerifyBackupLocation(location, false);
            return _backupHelper.GetBackupAgents(location);
        }

        public virtual RecoveryPointBackupInfoCollection GetBackupRecoveryPoints(BackupLocation location, Guid coreId, Guid agentId)
        {
            _backupHelper.VerifyBackupLocation(location, false);
            return _backupHelper.GetBackupRecoveryPointsInfo(location, coreId, agentId);
        }

        /// <summary>
        /// Drops the machines that have no recovery point to archive and checks what is left: the
        /// location must be writable and at least one machine must remain.
        /// </summary>
        public void CleanAndVerifyBackupJobRequest(BackupJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Location == null)
            {
                throw new ArgumentException(BackupLocalization.NotSpecifiedPathExceptionMessage);
            }

            if (request.AgentIds == null || request.AgentIds.Count == 0)
            {
                throw new ArgumentException(BackupLocalization.NoAgentsForBackupExceptionMessage);
            }

            _backupHelper.VerifyBackupLocation(request.Location, true);

            var agentsWithoutRecoveryPoints = request.AgentIds
                .Where(agentId => !HasRecoveryPointsToArchive(agentId, request))
                .ToList();

            foreach (var agentId in agentsWithoutRecoveryPoints)
            {
                Logger.Info("Machine '{0}' has no recovery points to archive and is left out", agentId);
                request.AgentIds.Remove(agentId);
            }

            if (request.AgentIds.Count == 0)
            {
                throw new InvalidOperationException(BackupLocalization.NoRecoveryPointsToBackup);
            }
        }

        private bool HasRecoveryPointsToArchive(Guid agentId, BackupJobRequest request)
        {
            var recoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(agentId, storageSnapshotsOnly: false, updateCommonInfo: false);
            if (recoveryPoints == null)
            {
                return false;
            }

            // An unset end date means "up to now".
            var endDate = request.EndDate == default(DateTime) ? DateTime.MaxValue : request.EndDate;
            return recoveryPoints.Values.Any(x => x.UtcCreateTimestamp >= request.StartDate && x.UtcCreateTimestamp <= endDate);
        }
    }
}
