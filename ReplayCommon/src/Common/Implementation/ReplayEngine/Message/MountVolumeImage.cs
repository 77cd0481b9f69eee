using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// Mounts a volume image; its id (UTF-16, IdLength bytes) follows the structure. Number and
    /// StartNumber are in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MountVolumeImage
    {
        public uint Number;

        public uint StartNumber;

        public uint Flags;

        public uint IdLength;
    }
}
