using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.FileTransferring;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Jobs
{
    [Serializable]
    [DataContract(Name = "replicationUploadExchangeDllsJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationUploadExchangeDllsJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "dllsToUpload")]
        public FileNameDictionary DllsToUpload { get; set; }
        
        public ReplicationUploadExchangeDllsJobRequest()
        {
            DllsToUpload = new FileNameDictionary();
        }
    }
}
