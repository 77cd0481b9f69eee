namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// A raw volume image builder over an O3E snapshot builder, which also tells which blocks it has written.
    /// </summary>
    public interface IVolumeImageRawBuilderO3EExtended : IVolumeImageRawBuilder
    {
        /// <summary>
        /// The blocks written to the snapshot so far (read from the snapshot builder on each access).
        /// </summary>
        IBitmap WrittenBlocks { get; }
    }
}
