namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System;

    public interface IVirtualDiskDriverService
    {
    }
}
