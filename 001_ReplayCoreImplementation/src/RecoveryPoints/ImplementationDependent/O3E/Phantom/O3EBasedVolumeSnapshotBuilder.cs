namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Writes the blocks of a volume image into a (Phantom) O3E snapshot builder.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public class O3EBasedVolumeSnapshotBuilder : O3EBasedVolumeSnapshotBuilderBase, IImplementationDependentVolumeSnapshotBuilder
    {
        public O3EBasedVolumeSnapshotBuilder(IO3EVolumeSnapshotBuilder volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            // Block units are turned into bytes: blockOffset 3 and blockLength 2 write 16384 bytes from byte 24576.
            var builder = (IO3EVolumeSnapshotBuilder)Builder;
            return Task.Factory.StartNew(() => builder.Write(data, blockOffset * 8192ul, blockLength * 8192ul), TaskCreationOptions.LongRunning)
                               .ContinueWith(antecedent =>
                                             {
                                                 // The buffer is always disposed, even on failure.
                                                 data.Dispose();
                                                 antecedent.Wait();
                                             }, TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
