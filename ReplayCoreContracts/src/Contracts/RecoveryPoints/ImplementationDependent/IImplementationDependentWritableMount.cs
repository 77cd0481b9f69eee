namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;

    /// <summary>
    /// Reads and writes the blocks of the writable version of a volume snapshot.
    /// </summary>
    public interface IImplementationDependentWritableMount : IImplementationDependentReadOnlyMount
    {
        Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);

        void Flush();
    }
}
