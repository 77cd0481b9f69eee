using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// The recovery point file system of a dedupe volume: files addressed by numeric ids.
    /// </summary>
    public interface IRecoveryPointFileSystem : IDisposable
    {
        IRpfsFile Create(ulong size);

        IRpfsFile Open(ulong fileId);

        void DeleteFile(ulong fileId);
    }
}
