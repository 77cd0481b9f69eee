using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// How the Core checks the checksums of Exchange databases.
    /// </summary>
    [DataContract(Name = "exchangeServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServiceConfiguration
    {
        public ExchangeServiceConfiguration()
        {
            MaxParallelChecks = 4;
            MaxChecksumMismatches = 100;
            MaxEdbPagesExtentSize = 256;
            MaxParallelReads = 4;
            MaxBuffersCount = 16;
        }

        [DataMember(Name = "maxParallelChecks")]
        public int MaxParallelChecks { get; set; }

        /// <summary>
        /// After how many mismatching pages the check of a database stops.
        /// </summary>
        [DataMember(Name = "maxChecksumMismatches")]
        public int MaxChecksumMismatches { get; set; }

        /// <summary>
        /// How many pages are read at once.
        /// </summary>
        [DataMember(Name = "maxEdbPagesExtentSize")]
        public int MaxEdbPagesExtentSize { get; set; }

        [DataMember(Name = "maxParallelReads")]
        public int MaxParallelReads { get; set; }

        [DataMember(Name = "maxBuffersCount")]
        public int MaxBuffersCount { get; set; }
    }
}
