/*
 * Request for the checksum check of one Exchange database, run as a child job of a larger check.
 * Its serialized fields name the database, its server version and mailstore, and carry the check's
 * limits. Three fields are runtime-only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    /// <summary>
    /// It inherits ChildBackgroundJobRequest, so it runs only under a parent job.
    /// </summary>
    [DataContract(Name = "databaseChecksumCheckJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class DatabaseChecksumCheckJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "exchangeServerVersion")]
        public ExchangeServerVersion ExchangeServerVersion { get; set; }

        [DataMember(Name = "exchangeDatabaseDisplayName")]
        public string ExchangeDatabaseDisplayName { get; set; }

        [DataMember(Name = "exchangeDatabasePath")]
        public string ExchangeDatabasePath { get; set; }

        /// <summary>
        /// The limits here are separate fields, one per ExchangeServiceConfiguration setting, which
        /// share its names except the extent size.
        /// </summary>
        [DataMember(Name = "maxParallelChecks")]
        public uint MaxParallelChecks { get; set; }

        [DataMember(Name = "maxChecksumMismatches")]
        public uint MaxChecksumMismatches { get; set; }

        [DataMember(Name = "maxEdbExtentSize")]
        public uint MaxEdbExtentSize { get; set; }

        [DataMember(Name = "maxParallelReads")]
        public uint MaxParallelReads { get; set; }

        [DataMember(Name = "maxBuffersCount")]
        public uint MaxBuffersCount { get; set; }

        [DataMember(Name = "mailstoreId")]
        public Guid MailstoreId { get; set; }

        /// <summary>
        /// IgnoreDataMember keeps VolumeImage, ProcessingError and Mount out of the serialized
        /// request, so they are lost whenever it is serialized.
        /// </summary>
        [IgnoreDataMember]
        public IVolumeImage VolumeImage { get; set; }

        [IgnoreDataMember]
        public Exception ProcessingError { get; set; }

        [IgnoreDataMember]
        public IVolumeImageReadOnlyMount Mount { get; set; }
    }
}
