using System;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    public interface IVirtualStandbyTargetFactory
    {
        /// <summary>The target for a location type (of <see cref="Replay.Common.Contracts.Virtualization.VirtualMachineLocation"/>).</summary>
        IVirtualStandbyTarget Create(Type locationType);
    }
}
