/*
 * Defines operation kinds as bit flags, one distinct bit each, so they combine. For example,
 * ReadTest | WriteTest is 0x03.
 */
using System;

namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    [Flags]
    public enum OperationTypes
    {
        None = 0x00,
        ReadTest = 0x01,
        WriteTest = 0x02,
        DeleteTest = 0x04,
        RawReadTest = 0x08,
        RawWriteTest = 0x10,
        RpfsWrite = 0x20,
        RpfsRead = 0x40,
    }
}
