/*
 * Builds an IBackupSegmentReader for one restore from the request, a cancellation token, the
 * backup manifest and a disk-based LRU data cache.
 */
using System.Threading;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.Core.Contracts.Backup;

namespace Replay.Core.Implementation.Backup.Reader
{
	public interface IBackupSegmentReaderFactory
	{
		IBackupSegmentReader CreateBackupSegmentReader(RestoreArchiveJobRequest request, CancellationToken cancellationToken, BackupManifest manifest, ILruDiskBasedCache dataCache);
	}
}
