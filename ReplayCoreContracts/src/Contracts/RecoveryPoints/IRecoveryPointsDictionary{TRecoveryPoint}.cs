namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Recovery points by id; looking up an id that is not there throws <see cref="RecoveryPointNotFoundException"/>.
    /// </summary>
    public interface IRecoveryPointsDictionary<TRecoveryPoint> : IReadOnlyDictionary<string, TRecoveryPoint>
        where TRecoveryPoint : IRecoveryPoint
    {
    }
}
