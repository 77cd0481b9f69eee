/*
 * A cancelable background job that runs only when the request asks for repository usage. It reads
 * the capacity and free space of every repository into one record each and stores them in a single
 * batch. Then it removes this Core's records older than the request's retention interval. All
 * records and the deletion cutoff share one UTC time taken at the start, and progress counts one
 * unit per repository.
 */
namespace Replay.Core.Implementation.PersistCoreState
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.PersistCoreState;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Logging;

    /// <summary>
    /// Saves the Core state the request names (the usage of every repository) with the time it
    /// was taken, then deletes the saved states of this Core older than the retention interval.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.PersistCoreState, IsCancelable = true, JobProgressUnitName = "none")]
    public class PersistCoreStateJob : BackgroundJob
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public PersistCoreStateJob(PersistCoreStateJobRequest request)
            : base(request)
        {
        }

        public new PersistCoreStateJobRequest Request => (PersistCoreStateJobRequest)base.Request;

        [ExternalDependency]
        public ICoreStateStorageService CoreStateStorageService { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public ICoreMetadataService CoreMetadataService { get; set; }

        protected override Action JobActionInternal => PersistCoreState;

        protected override void InitializeJobInternal()
        {
            Summary = "Saving the state of the Core";
        }

        private void PersistCoreState()
        {
            // Read once and used both for the new records and for the deletion, so only this
            // Core's history is pruned.
            var coreId = CoreMetadataService.GetCurrentBasic().Id;
            // One time for the whole run: every record of the batch gets the same stamp and the
            // cutoff is measured from it, so a batch just saved is never older than the cutoff.
            var utcNow = DateTime.UtcNow;

            if (Request.PersistCoreStateDataKind.HasFlag(PersistCoreStateDataKinds.RepositoriesUsage))
            {
                var records = CollectRepositoriesUsage(coreId, utcNow);
                // No insert is made when no repository reported usage; the count is still logged,
                // possibly as zero.
                if (records.Any())
                {
                    // Blocks until the insert finishes; cancelling the job while waiting ends the
                    // wait with an OperationCanceledException.
                    CoreStateStorageService.AddRangeAsync(records).Wait(CancellationToken);
                }

                Logger.Info("Usage of {0} repositories saved", records.Count);
            }

            // A zero interval keeps every saved state. With 30 days and a run at noon, this Core's
            // records stamped before noon 30 days earlier are deleted.
            if (Request.RetentionInterval > TimeSpan.Zero)
            {
                CoreStateStorageService.DeleteOlderThan(utcNow - Request.RetentionInterval, coreId);
            }
        }

        private List<CoreStateInfoRecord> CollectRepositoriesUsage(Guid coreId, DateTime utcNow)
        {
            var repositories = RepositoriesProvider.AllRepositories.Values.ToList();
            // One unit per repository; Progress also grows for repositories that fail, so it ends
            // at TotalWork.
            TotalWork = (ulong)repositories.Count;

            var records = new List<CoreStateInfoRecord>();
            foreach (var repository in repositories)
            {
                // Checked between repositories only, so the read of one repository is not
                // interrupted.
                CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Used space is derived as total minus free: a repository of 500 with 120 free
                    // gives UsedSize 380.
                    var total = (long)repository.TotalCapacity;
                    var free = (long)repository.TotalAvailable;
                    records.Add(new CoreStateInfoRecord
                    {
                        Id = Guid.NewGuid(),
                        CoreId = coreId,
                        UtcTimestamp = utcNow,
                        DataKind = PersistCoreStateDataKinds.RepositoriesUsage,
                        RepositoryId = repository.Id,
                        RepositoryName = repository.Name,
                        TotalSize = total,
                        FreeSize = free,
                        UsedSize = total - free
                    });
                }
                catch (Exception exception)
                {
                    // A repository that cannot tell its usage (offline, in error) is left out of
                    // this state; the others are still saved.
                    Logger.WarnException(exception, "Usage of repository '{0}' cannot be read", repository.Name);
                }

                Progress++;
            }

            return records;
        }
    }
}
