using System;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Flags of opening a virtual disk; none means read-write.
    /// </summary>
    [Flags]
    public enum OpenFlags : uint
    {
        None = 0,
        Unbuffered = 1,
        SingleLink = 2,
        ReadOnly = 4,
        CompressionZlib = 16,
        CompressionFastLz = 32,
        CompressionSkipZ = 64
    }
}
