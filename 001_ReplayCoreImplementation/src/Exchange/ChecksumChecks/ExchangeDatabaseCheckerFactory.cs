/*
 * Builds the checker for one Exchange database file inside a mounted volume image. It first makes
 * an EDB reader from the file, the mount, the changed-blocks bitmap and the read limits. It then
 * hands that reader to a new checker, together with the checksum checker factory and the check
 * limits.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    public class ExchangeDatabaseCheckerFactory : IExchangeDatabaseCheckerFactory
    {
        private readonly IEdbReaderFactory _edbReaderFactory;
        private readonly IEdbChecksumCheckerFactory _edbChecksumCheckerFactory;

        public ExchangeDatabaseCheckerFactory(IEdbReaderFactory edbReaderFactory, IEdbChecksumCheckerFactory edbChecksumCheckerFactory)
        {
            _edbReaderFactory = edbReaderFactory;
            _edbChecksumCheckerFactory = edbChecksumCheckerFactory;
        }

        public IExchangeDatabaseChecker Create(EdbFile edbFile, IVolumeImageReadOnlyMount volumeImageReadOnlyMount, uint maxParallelChecks, uint maxChecksumMismatches, IBitmap changedBlocksSincePreviousChecksumCheck, uint volumeClusterSize, uint maxEdbExtentSize, uint maxParallelReads, uint maxBuffersCount)
        {
            // maxBuffersCount goes to both the reader and the checker, so both work within the
            // same buffer count.
            var edbReader = _edbReaderFactory.Create(edbFile, volumeImageReadOnlyMount, changedBlocksSincePreviousChecksumCheck, volumeClusterSize, maxEdbExtentSize, maxParallelReads, maxBuffersCount);
            return new ExchangeDatabaseChecker(edbFile, edbReader, _edbChecksumCheckerFactory, maxParallelChecks, maxChecksumMismatches, maxBuffersCount);
        }
    }
}
