namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;

    /// <summary>
    /// A raw mount over the whole chain of a snapshot that also resolves single index entries.
    /// </summary>
    public interface IImplementationDependentReadOnlyFullRawMount : IImplementationDependentReadOnlyRawMount
    {
        void ReadIndexEntry(ulong blockOffset, out ulong recordId);
    }
}
