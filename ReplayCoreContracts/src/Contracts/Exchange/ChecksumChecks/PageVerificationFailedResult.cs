/*
 * One failed page, as reported in a checksum check's results.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    /// <summary>
    /// A page of an Exchange database whose checksum does not match.
    /// </summary>
    [DataContract(Name = "pageVerificationFailedResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PageVerificationFailedResult
    {
        [DataMember(Name = "exchangeServerVersion")]
        public ExchangeServerVersion ExchangeServerVersion { get; set; }

        /// <summary>
        /// The page number and both checksums are strings, so their format is whatever the producer
        /// writes.
        /// </summary>
        [DataMember(Name = "pageNumber")]
        public string PageNumber { get; set; }

        [DataMember(Name = "actualChecksum")]
        public string ActualChecksum { get; set; }

        /// <summary>
        /// A mismatch means ActualChecksum differs from ExpectedChecksum.
        /// </summary>
        [DataMember(Name = "expectedChecksum")]
        public string ExpectedChecksum { get; set; }
    }
}
