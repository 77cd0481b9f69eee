// Stand-in for the O3E storage server client library's free space rules: how much of a repository's
// physical capacity must stay free (below it the server stops writing) and how much should.
using System;

namespace Replay.Common.O3E.Implementation
{
    public static class O3EFreeSpaceRequirements
    {
        public const double RequiredFreeSpacePercent = 5.0;

        public const double RecommendedFreeSpacePercent = 10.0;

        public static UInt64 GetRequiredFreeSpace(UInt64 physicalCapacity)
        {
            return (UInt64)(physicalCapacity * RequiredFreeSpacePercent / 100.0);
        }

        public static UInt64 GetRecommendedFreeSpace(UInt64 physicalCapacity)
        {
            return (UInt64)(physicalCapacity * RecommendedFreeSpacePercent / 100.0);
        }
    }
}
