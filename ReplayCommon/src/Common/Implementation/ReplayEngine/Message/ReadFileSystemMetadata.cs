using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// Asks for the file header and the volume image header of the mounted volume; in the response
    /// Size is the length of what follows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReadFileSystemMetadata
    {
        public uint Size;
    }
}
