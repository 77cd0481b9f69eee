/*
 * A background job request, serialized under the management API's contract names, that carries the
 * target Core's id, the Exchange DLL files to upload and the Exchange versions they serve.
 */
using System;
using Replay.Core.Contracts.Exchange;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.FileTransferring;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Jobs
{
    /// <summary>
    /// The contract name and namespace set the serialized element names, so changing either changes
    /// the form both sides must read.
    /// </summary>
    [Serializable]
    [DataContract(Name = "replicationUploadExchangeDllsJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationUploadExchangeDllsJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "dllsToUpload")]
        public FileNameDictionary DllsToUpload { get; set; }
        
        /// <summary>
        /// The Exchange versions whose DLLs the job uploads (a request for a version already being uploaded waits for it).
        /// </summary>
        [DataMember(Name = "exchangeVersions")]
        public ExchangeServerVersions ExchangeVersions { get; set; }

        public ReplicationUploadExchangeDllsJobRequest()
        {
            // The data contract serializer runs no constructor, so a deserialized request holds
            // only what the data gives.
            DllsToUpload = new FileNameDictionary();
        }
    }
}
