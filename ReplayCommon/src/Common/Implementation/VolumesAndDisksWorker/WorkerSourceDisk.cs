using System;
using System.Threading.Tasks;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.VolumesAndDisksWorker
{
    /// <summary>
    /// A disk a <see cref="VolumesAndDisksWorker{TDisk, TVolume}"/> works on; its task completes when the worker is
    /// done with the disk (faulted when the disk failed).
    /// </summary>
    public class WorkerSourceDisk : IDisposable
    {
        public WorkerSourceDisk()
        {
            WorkerTaskCompletionSource = new TaskCompletionSource<object>();
        }

        public IDiskMetadata Metadata { get; protected set; }

        public TaskCompletionSource<object> WorkerTaskCompletionSource { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
