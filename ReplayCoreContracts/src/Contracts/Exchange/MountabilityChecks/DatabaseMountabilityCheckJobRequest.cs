/*
 * Request for the mountability check of one Exchange database, run as a child job. It names the
 * database, log and system files, each with its own path and volume. It also carries the mailstore
 * and server version.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    [DataContract(Name = "databaseMountabilityCheckJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class DatabaseMountabilityCheckJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "databaseDisplayName")]
        public string DatabaseDisplayName { get; set; }

        /// <summary>
        /// Each path pairs with the volume that holds it: DatabasePath with DatabaseVolume,
        /// LogsPath with LogsVolume, SystemPath with SystemVolume.
        /// </summary>
        [DataMember(Name = "databasePath")]
        public string DatabasePath { get; set; }

        [DataMember(Name = "databaseVolume")]
        public VolumeName DatabaseVolume { get; set; }

        [DataMember(Name = "logsPath")]
        public string LogsPath { get; set; }

        [DataMember(Name = "logsVolume")]
        public VolumeName LogsVolume { get; set; }

        [DataMember(Name = "systemPath")]
        public string SystemPath { get; set; }

        [DataMember(Name = "systemVolume")]
        public VolumeName SystemVolume { get; set; }

        [DataMember(Name = "mailstoreId")]
        public Guid MailstoreId { get; set; }

        [DataMember(Name = "exchangeServerVersion")]
        public ExchangeServerVersion ExchangeServerVersion { get; set; }

        /// <summary>
        /// IgnoreDataMember keeps the error out of the serialized request, so it is lost whenever
        /// the request is serialized.
        /// </summary>
        [IgnoreDataMember]
        public Exception ProcessingError { get; set; }
    }
}
