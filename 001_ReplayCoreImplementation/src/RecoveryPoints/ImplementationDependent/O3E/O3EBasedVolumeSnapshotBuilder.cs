/*
 * Adapts an O3E snapshot builder to the implementation-dependent builder interface. Block-based
 * writes become byte-based writes on a long-running task, and each data buffer is disposed once
 * its write finishes.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public class O3EBasedVolumeSnapshotBuilder : O3EBasedVolumeSnapshotBuilderBase, IImplementationDependentVolumeSnapshotBuilder
    {
        public O3EBasedVolumeSnapshotBuilder(IO3EVolumeSnapshotBuilder volumeSnapshotBuilder) : base(volumeSnapshotBuilder) { }

        /// <summary>
        /// Blocks are 8192 bytes, so blockOffset 3 and blockLength 2 become byte offset 24576 and
        /// length 16384. The length product is uint, so blockLength must stay below 524288 to fit.
        /// The buffer is disposed whether or not the write succeeds, and Wait then rethrows any
        /// failure so the returned task faults.
        /// </summary>
        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            return Task.Factory.StartNew(() => VolumeSnapshotBuilder.Write(data, blockOffset * 8192ul, blockLength * 8192u), TaskCreationOptions.LongRunning)
                               .ContinueWith(antecedent =>
                                             {
                                                 data.Dispose();
                                                 antecedent.Wait();
                                             }, TaskContinuationOptions.ExecuteSynchronously);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
