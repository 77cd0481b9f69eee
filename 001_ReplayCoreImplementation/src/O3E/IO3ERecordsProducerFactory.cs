/*
 * Builds an IO3ERecordCollection from a data file, a bitmap, a block size and blocks per range,
 * with cancellation; actionName defaults to "reading".
 */
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;

namespace Replay.Core.Implementation.O3E
{
	public interface IO3ERecordsProducerFactory
	{
		IO3ERecordCollection Create(
			IO3EDataFile dataFile,
			IBitmap bitmap,
			uint blockSize,
			uint blocksInRange,
			CancellationToken cancellationToken,
			string actionName = "reading");
	}
}
