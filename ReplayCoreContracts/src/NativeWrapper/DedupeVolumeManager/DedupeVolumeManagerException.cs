// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// An engine call failed; Result holds the engine's result flags.
    /// </summary>
    [Serializable]
    public class DedupeVolumeManagerException : Exception
    {
        public DedupeVolumeManagerException(ResultCodes result, string message)
            : base(message)
        {
            Result = result;
        }

        public ResultCodes Result { get; private set; }
    }
}
