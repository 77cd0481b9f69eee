using System;
using System.Threading.Tasks;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.VolumesAndDisksWorker
{
    /// <summary>
    /// A volume a <see cref="VolumesAndDisksWorker{TDisk, TVolume}"/> works on; its task completes when the worker is
    /// done with the volume (faulted when the volume failed).
    /// </summary>
    public class WorkerSourceVolume : IDisposable
    {
        public WorkerSourceVolume()
        {
            WorkerTaskCompletionSource = new TaskCompletionSource<object>();
        }

        public IVolumeMetadata Metadata { get; protected set; }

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
