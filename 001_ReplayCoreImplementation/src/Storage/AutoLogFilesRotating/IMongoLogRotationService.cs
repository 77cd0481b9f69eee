/*
 * Removes MongoDB log files older than a given time and tries to rotate logs, with both operations
 * cancellable.
 */
using System;
using System.Threading;

namespace Replay.Core.Implementation.Storage.AutoLogFilesRotating
{
	public interface IMongoLogRotationService
	{
		void RemoveOldLogFiles(DateTime olderThan, CancellationToken cancellationToken);

		bool TryRotateLogFiles(CancellationToken cancellationToken);
	}
}
