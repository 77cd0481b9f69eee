using System.Collections.Generic;

namespace MailboxRestore.Contracts.Checks.Physical
{
    /// <summary>
    /// What the physical checks found in a block of database pages: per check, the pages that failed it (an empty
    /// list when all passed).
    /// </summary>
    public class PhysicalChecksResult
    {
        public PhysicalChecksResult()
        {
            InvalidChecksums = new Dictionary<CheckOptions, List<ExchangeChecksum>>
            {
                { CheckOptions.Checksum, new List<ExchangeChecksum>() }
            };
        }

        public IDictionary<CheckOptions, List<ExchangeChecksum>> InvalidChecksums { get; private set; }
    }
}
