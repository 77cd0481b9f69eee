using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.O3E.Implementation.Internal.DvmCompatibility
{
    /// <summary>
    /// A cache of data records on disk that forgets the records used least recently, shared by the
    /// readers of an archive import.
    /// </summary>
    public interface ILruDiskBasedCache : IDisposable
    {
        int Capacity { get; }

        ulong Count { get; }
    }
}
