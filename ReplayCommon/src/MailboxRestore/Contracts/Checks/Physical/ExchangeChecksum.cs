namespace MailboxRestore.Contracts.Checks.Physical
{
    /// <summary>
    /// A page (or a segment of a large page) whose stored checksum differs from the calculated one.
    /// </summary>
    public class ExchangeChecksum
    {
        /// <summary>
        /// The page's number in the file: 0 and 1 are the header and its shadow copy.
        /// </summary>
        public uint PageNumber { get; set; }

        /// <summary>
        /// The 8 KB segment of a large page (Exchange 2010 and later) the checksum covers; 0 for smaller pages.
        /// </summary>
        public uint SegmentNumber { get; set; }

        public uint ExpectedChecksumCode { get; set; }

        public uint CalculatedChecksumCode { get; set; }

        public uint ExpectedErrorCorrectingCode { get; set; }

        public uint CalculatedErrorCorrectingCode { get; set; }
    }
}
