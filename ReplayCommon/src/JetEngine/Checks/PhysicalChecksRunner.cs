// Stands in for the physical page checks of the Exchange database engine (ESE), whose native library can't be had
// here. Plain code: it recalculates the XOR part of each page's checksum (seed 0x89ABCDEF, the page number mixed in
// for data pages, one checksum per 8 KB segment of a large page) and compares it with the stored one. The ECC part is
// not recalculated: it is reported as stored. Pages whose header is all zeros were never written and are skipped.
using System;
using System.Threading;
using MailboxRestore.Contracts.Checks.Physical;

namespace JetEngine.Checks
{
    public static class PhysicalChecksRunner
    {
        private const uint ChecksumSeed = 0x89ABCDEF;
        private const int SegmentSize = 8192;
        private const int EmptyHeaderSize = 20;

        /// <summary>
        /// Checks the pages of a block read from an .edb file: pageNumbers[i] is the file page number (0 and 1 the
        /// header pages) of the page at (pageNumbers[i] - pageNumbers[0]) * pageSize in pagesData.
        /// </summary>
        public static PhysicalChecksResult VerifyEdbChecksums(int pageSize, byte[] pagesData, uint[] pageNumbers, CancellationToken cancellationToken)
        {
            if (pagesData == null)
                throw new ArgumentNullException("pagesData");
            if (pageNumbers == null)
                throw new ArgumentNullException("pageNumbers");

            var result = new PhysicalChecksResult();
            var invalid = result.InvalidChecksums[CheckOptions.Checksum];

            foreach (var pageNumber in pageNumbers)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var offset = checked((int) ((pageNumber - pageNumbers[0]) * (uint) pageSize));
                if (offset + pageSize > pagesData.Length)
                    throw new ArgumentException("The block holds fewer pages than its page numbers name.", "pagesData");

                if (IsEmpty(pagesData, offset))
                    continue;

                if (pageNumber <= 1)
                {
                    // Header page: one checksum over everything after it.
                    var stored = BitConverter.ToUInt32(pagesData, offset);
                    var calculated = Xor(pagesData, offset + 4, pageSize - 4, ChecksumSeed);
                    if (stored != calculated)
                        invalid.Add(new ExchangeChecksum { PageNumber = pageNumber, ExpectedChecksumCode = stored, CalculatedChecksumCode = calculated });
                    continue;
                }

                var seed = ChecksumSeed ^ (pageNumber - 1);
                var segments = pageSize > SegmentSize ? pageSize / SegmentSize : 1;
                var segmentSize = pageSize / segments;
                for (var segment = 0; segment < segments; segment++)
                {
                    // The first segment's checksum opens the page header, the others follow it at 40, 48 and 56.
                    var checksumOffset = offset + (segment == 0 ? 0 : 40 + 8 * (segment - 1));
                    var dataOffset = offset + segment * segmentSize + (segment == 0 ? 8 : 0);
                    var dataLength = segmentSize - (segment == 0 ? 8 : 0);

                    var stored = BitConverter.ToUInt32(pagesData, checksumOffset);
                    var storedEcc = BitConverter.ToUInt32(pagesData, checksumOffset + 4);
                    var calculated = Xor(pagesData, dataOffset, dataLength, seed);
                    if (stored != calculated)
                    {
                        invalid.Add(new ExchangeChecksum
                        {
                            PageNumber = pageNumber,
                            SegmentNumber = (uint) segment,
                            ExpectedChecksumCode = stored,
                            CalculatedChecksumCode = calculated,
                            ExpectedErrorCorrectingCode = storedEcc,
                            CalculatedErrorCorrectingCode = storedEcc
                        });
                    }
                }
            }

            return result;
        }

        private static bool IsEmpty(byte[] data, int offset)
        {
            for (var i = offset; i < offset + EmptyHeaderSize; i++)
            {
                if (data[i] != 0)
                    return false;
            }

            return true;
        }

        private static uint Xor(byte[] data, int offset, int length, uint seed)
        {
            var value = seed;
            for (var i = offset; i + 4 <= offset + length; i += 4)
                value ^= BitConverter.ToUInt32(data, i);
            return value;
        }
    }
}
