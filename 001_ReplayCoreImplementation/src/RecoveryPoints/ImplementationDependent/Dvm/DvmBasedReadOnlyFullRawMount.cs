/*
 * Exposes a raw, read-only mount of a full file version by reusing DvmBasedReadOnlyRawMount
 * unchanged. The constructor hands the raw reader to the base class, which owns and disposes it,
 * and this class only adds the IImplementationDependentReadOnlyFullRawMount contract.
 */
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm {
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Absolutely correct")]
    public sealed class DvmBasedReadOnlyFullRawMount : DvmBasedReadOnlyRawMount, IImplementationDependentReadOnlyFullRawMount
    {
        public DvmBasedReadOnlyFullRawMount(IFileVersionRawReader fileVersionRawReader)
            : base(fileVersionRawReader) {
        }
    }
}
