/*
 * Declares a disposable contract for migrating one volume image. It exposes the source image and a
 * raw snapshot builder, takes a cancellation token for content migration, and returns an internal
 * volume image from the commit step.
 */
namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Core.Contracts.O3E.Phantom.Migration;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.RecoveryPoints;

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Migrator", Justification = "This is something that does migration, isn't it?")]
    public interface IVolumeImageMigrator : IDisposable
    {
        IO3EVolumeSnapshotRawBuilderMigration VolumeSnapshotBuilder { get; }

        IVolumeImage OriginalVolumeImage { get; }

        void MigrateVolumeImageContent(CancellationToken cancellationToken);

        /// <summary>
        /// Returns IVolumeImageInternal, which adds lock, index-replacement and relative-linking
        /// members to IVolumeImage.
        /// </summary>
        IVolumeImageInternal CommitToStorage();
    }
}
