/*
 * Verifies a checksum with cancellation, reporting progress as a ulong.
 */
using System;
using System.Threading;

namespace Replay.Core.Implementation.O3E
{
	public interface IVolumeSnapshotIntegrityChecker
	{
		void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress);
	}
}
