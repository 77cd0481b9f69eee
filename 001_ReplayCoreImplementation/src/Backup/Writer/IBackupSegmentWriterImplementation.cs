/*
 * Declares the step that writes one volume image from its read-only raw mount, given the previous
 * write status and a cancellation token.
 */
using System.Threading;

using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IBackupSegmentWriterImplementation
    {
        void Write(IVolumeImageReadOnlyRawMount mount, Implementation.RecoveryPoints.IVolumeImageInternal image, WriteStatus previousWriteStatus,
            CancellationToken cancellationToken);
    }
}
