using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Exports the volume images of a recovery point to a virtual machine: prepared, then started,
    /// its worker task awaited while the status of each volume is read.
    /// </summary>
    public interface IVirtualMachineExporter : IDisposable
    {
        ulong TotalBytesToProcess { get; }

        ulong TotalBytesProcessed { get; }

        IDictionary<VolumeName, VolumeExportStatus> VolumesStatus { get; }

        Task WorkerTask { get; }

        bool IsFaulted { get; }

        void Prepare();

        void Start();

        AggregateException GetFaultExceptions();

        void CleanUp();
    }
}
