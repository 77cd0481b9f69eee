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
            NetworkOperationTimeoutMinutes = 10;
            MountabilityCheckingProcessTimeoutMinutes = 60;
        }

        [DataMember(Name = "maxParallelChecks")]
        public uint MaxParallelChecks { get; set; }

        /// <summary>
        /// After how many mismatching pages the check of a database stops.
        /// </summary>
        [DataMember(Name = "maxChecksumMismatches")]
        public uint MaxChecksumMismatches { get; set; }

        /// <summary>
        /// How many pages are read at once.
        /// </summary>
        [DataMember(Name = "maxEdbPagesExtentSize")]
        public uint MaxEdbPagesExtentSize { get; set; }

        [DataMember(Name = "maxParallelReads")]
        public uint MaxParallelReads { get; set; }

        [DataMember(Name = "maxBuffersCount")]
        public uint MaxBuffersCount { get; set; }

        /// <summary>
        /// How long the agent may take for one command on the Exchange server (start or stop of its services).
        /// </summary>
        [DataMember(Name = "networkOperationTimeoutMinutes")]
        public uint NetworkOperationTimeoutMinutes { get; set; }

        /// <summary>
        /// How long the mailbox restore host may take to mount one database in a mountability check.
        /// </summary>
        [DataMember(Name = "mountabilityCheckingProcessTimeoutMinutes")]
        public uint MountabilityCheckingProcessTimeoutMinutes { get; set; }
    }
}
