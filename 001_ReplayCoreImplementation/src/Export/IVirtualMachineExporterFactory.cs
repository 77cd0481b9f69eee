using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Gives the exporter for the volume images of an agent's recovery point and a target location.
    /// </summary>
    public interface IVirtualMachineExporterFactory
    {
        IVirtualMachineExporter Create(
            IEnumerable<IVolumeImage> volumeImages,
            IVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            Guid agentId,
            CancellationToken cancellationToken);
    }
}
