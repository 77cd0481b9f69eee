/*
 * Relocates a volume image. It exposes the original image and a raw snapshot builder for the
 * relocation, relocates the content under a cancellation token, and CommitToStorage returns the
 * resulting internal volume image. It is disposable, so the resources of a relocation are released
 * through Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.O3E.Relocating
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Migrator", Justification = "This is something that does migration, isn't it?")]
    public interface IVolumeImageRelocator : IDisposable
    {
        IO3EVolumeSnapshotRawBuilderRelocation VolumeSnapshotBuilder { get; }

        IVolumeImage OriginalVolumeImage { get; }

        void RelocateVolumeImageContent(CancellationToken cancellationToken);

        IVolumeImageInternal CommitToStorage();
    }
}
