/*
 * Factory that builds an O3E record collection from a data file, block bitmap, block size and
 * range size, passing every argument through unchanged; actionName defaults to "reading".
 */
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;

namespace Replay.Core.Implementation.O3E
{
    public class O3ERecordsProducerFactory : IO3ERecordsProducerFactory
    {
        public IO3ERecordCollection Create(IO3EDataFile dataFile, IBitmap bitmap, uint blockSize, uint blocksInRange, CancellationToken cancellationToken, string actionName ="reading")
        {
            return new O3ERecordCollection(dataFile, bitmap, blockSize, blocksInRange, cancellationToken, actionName);
        }
    }
}
