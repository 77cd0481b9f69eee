namespace Replay.Common.Containers.Contracts.Buffers
{
    using System;

    public struct O3EDedupeKey
    {
    }
}
