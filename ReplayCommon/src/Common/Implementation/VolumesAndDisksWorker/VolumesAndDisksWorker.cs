using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.VolumesAndDisksWorker
{
    /// <summary>
    /// Works on a set of volumes and disks in the background: they are added, the worker is prepared, then started;
    /// <see cref="WorkerTask"/> runs <see cref="RunWorker"/>, and each volume's and disk's own task tells how it went.
    /// </summary>
    public abstract class VolumesAndDisksWorker<TDisk, TVolume> : IDisposable
        where TDisk : WorkerSourceDisk
        where TVolume : WorkerSourceVolume
    {
        private readonly List<TVolume> _sourceVolumes = new List<TVolume>();
        private readonly List<TDisk> _sourceDisks = new List<TDisk>();
        private bool _disposed;

        protected VolumesAndDisksWorker(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public abstract ulong TotalBytesToProcess { get; }

        public abstract ulong TotalBytesProcessed { get; }

        /// <summary>
        /// The state of each volume: none processed yet, until a worker tells better.
        /// </summary>
        public virtual IDictionary<VolumeName, VolumeExportStatus> VolumesStatus
        {
            get { return _sourceVolumes.Where(v => v.Metadata != null && v.Metadata.Name != null).ToDictionary(v => v.Metadata.Name, v => new VolumeExportStatus()); }
        }

        /// <summary>The background work; null until <see cref="Start"/>.</summary>
        public Task WorkerTask { get; private set; }

        public bool IsFaulted
        {
            get { return WorkerTask != null && WorkerTask.IsFaulted; }
        }

        protected CancellationToken CancellationToken { get; private set; }

        protected IList<TVolume> SourceVolumes
        {
            get { return _sourceVolumes; }
        }

        protected IList<TDisk> SourceDisks
        {
            get { return _sourceDisks; }
        }

        public abstract void Prepare();

        public virtual void AddVolume(IVolumeMetadata volumeMetadata)
        {
            _sourceVolumes.Add(CreateSourceVolume(volumeMetadata));
        }

        public virtual void AddDisk(IDiskMetadata diskMetadata)
        {
            _sourceDisks.Add(CreateSourceDisk(diskMetadata));
        }

        /// <summary>
        /// Starts <see cref="RunWorker"/> in the background.
        /// </summary>
        public void Start()
        {
            if (WorkerTask != null)
            {
                throw new InvalidOperationException("The worker has already been started.");
            }

            WorkerTask = Task.Factory.StartNew(RunWorker, CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The failures of the worker and of its volumes and disks; null when nothing failed.
        /// </summary>
        public virtual AggregateException GetFaultExceptions()
        {
            var exceptions = new List<Exception>();
            if (WorkerTask != null && WorkerTask.Exception != null)
            {
                exceptions.AddRange(WorkerTask.Exception.Flatten().InnerExceptions);
            }

            exceptions.AddRange(_sourceVolumes.Select(v => v.WorkerTaskCompletionSource.Task.Exception).Where(e => e != null).SelectMany(e => e.Flatten().InnerExceptions));
            exceptions.AddRange(_sourceDisks.Select(d => d.WorkerTaskCompletionSource.Task.Exception).Where(e => e != null).SelectMany(e => e.Flatten().InnerExceptions));
            return exceptions.Count == 0 ? null : new AggregateException(exceptions.Distinct());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void RunWorker();

        protected abstract TVolume CreateSourceVolume(IVolumeMetadata volumeMetadata);

        protected abstract TDisk CreateSourceDisk(IDiskMetadata diskMetadata);

        protected void ForEachSourceVolume(Action<TVolume> action)
        {
            _sourceVolumes.ForEach(action);
        }

        protected void ForEachSourceDisk(Action<TDisk> action)
        {
            _sourceDisks.ForEach(action);
        }

        /// <summary>
        /// Runs the action on every volume, at once when <paramref name="inParallel"/> (one at a time when
        /// <paramref name="limitParallelism"/>); the failures of all of them come back together.
        /// </summary>
        protected void ForEachSourceVolume(Action<TVolume> action, bool inParallel, bool limitParallelism = false)
        {
            ForEach(_sourceVolumes, action, inParallel, limitParallelism);
        }

        /// <summary>
        /// Runs the action on every disk, at once when <paramref name="inParallel"/>; the failures of all of them come
        /// back together.
        /// </summary>
        protected void ForEachSourceDisk(Action<TDisk> action, bool inParallel)
        {
            ForEach(_sourceDisks, action, inParallel, false);
        }

        private void ForEach<T>(IEnumerable<T> items, Action<T> action, bool inParallel, bool limitParallelism)
        {
            if (!inParallel)
            {
                foreach (var item in items)
                {
                    action(item);
                }

                return;
            }

            var options = new ParallelOptions { CancellationToken = CancellationToken, MaxDegreeOfParallelism = limitParallelism ? 1 : -1 };
            Parallel.ForEach(items, options, action);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing)
            {
                _sourceVolumes.ForEach(v => v.Dispose());
                _sourceDisks.ForEach(d => d.Dispose());
            }
        }
    }
}
