/*
 * Builds a new O3ERecordCollection on each call and passes every argument through unchanged, so
 * each caller gets its own lazily read collection and cancellation token.
 */
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Core.Implementation.O3E.Phantom
{
	public class O3ERecordsProducerFactory : IO3ERecordsProducerFactory
	{
		public IO3ERecordCollection Create(IO3EDataFile dataFile, IBitmap bitmap, uint blockSize, uint blocksInRange, CancellationToken cancellationToken, string actionName = "reading")
		{
			return new O3ERecordCollection(dataFile, bitmap, blockSize, blocksInRange, cancellationToken, actionName);
		}
	}
}
