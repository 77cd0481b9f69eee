// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// The volume or one of its file systems can't be reached.
    /// </summary>
    [Serializable]
    public class DedupeVolumeManagerOfflineException : DedupeVolumeManagerException
    {
        public DedupeVolumeManagerOfflineException(string message)
            : base(ResultCodes.Offline, message)
        {
        }
    }
}
