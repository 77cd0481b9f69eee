using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.ReplayEngine.Message
{
    /// <summary>
    /// The requests of the Replay Engine protocol, as sent in ReplayMessageHeader.Type.
    /// </summary>
    public enum MessageType
    {
        MountVolumeImage = 1,
        DismountVolume = 2,
        ReadVolume = 3,
        WriteVolume = 4,
        ReadFileSystemMetadata = 5,
        SendModifiedBlocks = 6
    }
}
