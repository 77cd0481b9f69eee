using System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.Vmdk;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// A virtual disk file created on the Hyper-V host.
    /// </summary>
    public interface IRemoteHyperVVirtualDisk : IDisposable
    {
        Guid Id { get; }

        void WriteCustomMetadata(VirtualDiskTarget target, string key, string value, VirtualDiskCustomMetadataLocation location);
    }
}
