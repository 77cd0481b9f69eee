using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Containers.Contracts
{
    /// <summary>
    /// The header of a first-version persistent queue: the byte positions of the first item and of
    /// the end of the last one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PersistentQueueHeader
    {
        public int Head;

        public int Tail;
    }
}
