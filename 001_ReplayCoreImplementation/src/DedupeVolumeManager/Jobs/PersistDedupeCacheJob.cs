/*
 * Flushes the dedupe cache of every mounted DVM repository volume as a cancelable background job,
 * one volume at a time. PersistDedupeCache picks the repositories whose volume is mounted. For
 * each one it waits the request's throttling interval (but not before the first), flushes the
 * volume, adds the volume's unique record count to a running total and moves progress forward. The
 * stopwatch, the throttling total and the entry total are fields, so UpdateSummary always formats
 * the latest values. It is called at initialization, after each volume and at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.DedupeVolumeManager.Jobs
{
    /// <summary>
    /// Persists the dedupe cache of the DVM repositories: the volatile hash cache and record
    /// references of each mounted dedupe volume are flushed to disk, one volume after the other.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.PersistDedupeCache, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class PersistDedupeCacheJob : BackgroundJob
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private TimeSpan _throttlingTime;
        private ulong _persistedEntries;

        public PersistDedupeCacheJob(PersistDedupeCacheJobRequest request)
            : base(request)
        {
        }

        public new PersistDedupeCacheJobRequest Request => (PersistDedupeCacheJobRequest)base.Request;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        protected override Action JobActionInternal => PersistDedupeCache;

        /// <summary>
        /// Sets a summary before the job runs, formatted from zero entries and zero elapsed and
        /// throttled time.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            UpdateSummary();
        }

        private void PersistDedupeCache()
        {
            // Only mounted volumes hold a cache; an unmounted repository persisted its cache when
            // it was unmounted.
            List<IDvmRepositoryInternal> repositories = RepositoriesProvider.DvmRepositories.Values
                .OfType<IDvmRepositoryInternal>()
                .Where(repository => repository.Volume != null && repository.Volume.IsMounted)
                .ToList();

            // Progress is a percentage of the volume count, so TotalWork stays 100 however many
            // repositories there are.
            TotalWork = 100;
            Progress = 0;
            var persistedVolumes = 0;
            _stopwatch.Start();
            foreach (IDvmRepositoryInternal repository in repositories)
            {
                CancellationToken.ThrowIfCancellationRequested();
                if (persistedVolumes > 0 && Request.ThrottlingInterval > TimeSpan.Zero)
                {
                    var throttlingStart = _stopwatch.Elapsed;
                    // WaitOne returns as soon as the token is cancelled, so a cancel during the
                    // pause ends the job at the next check instead of after the full interval.
                    // Only the time actually waited is added to the throttling total.
                    CancellationToken.WaitHandle.WaitOne(Request.ThrottlingInterval);
                    _throttlingTime += _stopwatch.Elapsed - throttlingStart;
                    CancellationToken.ThrowIfCancellationRequested();
                }

                Phase = repository.Name;
                IDedupeVolume volume = repository.Volume;
                volume.Flush();
                _persistedEntries += volume.GetStatistics().UniqueRecords;
                Logger.Debug("Dedupe cache of repository '{0}' persisted", repository.Name);
                persistedVolumes++;
                // Integer percent: with 3 volumes, progress goes 33, 66, 100. With no volumes the
                // loop never runs, so nothing is divided by zero and progress is set straight to
                // 100 below.
                Progress = (ulong)(persistedVolumes * 100 / repositories.Count);
                UpdateSummary();
            }

            _stopwatch.Stop();
            Progress = 100;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            Summary = SafeFormatter.Format(
                DedupeVolumeManagerLocalization.Culture,
                DedupeVolumeManagerLocalization.PersistDedupeCacheJobSummary,
                _persistedEntries,
                _stopwatch.Elapsed,
                _throttlingTime);
        }
    }
}
