using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// The snapshot builder as the implementation knows it: a builder of an incomplete snapshot that a
    /// new builder can take over and go on from.
    /// </summary>
    internal interface IO3EVolumeSnapshotBuilderInternal : IO3EVolumeSnapshotBuilder
    {
    }
}
