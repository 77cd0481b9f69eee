/*
 * Contract for writing count bytes of buffer, from offset on, to a stream; the implementation sets
 * the pace of the write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation
{
    public interface ISpeedLimiter
    {
        void Write(Stream stream, byte[] buffer, int offset, int count);

    }
}
