using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// Asks for up to BlockCount extents changed since the rolled back recovery point; Restart starts
    /// the list over.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GetModifiedBlocks
    {
        public uint BlockCount;

        [MarshalAs(UnmanagedType.U1)]
        public bool Restart;
    }
}
