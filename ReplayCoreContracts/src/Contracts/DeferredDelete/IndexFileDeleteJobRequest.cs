using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// Deletes the index and data of one queued file version.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class IndexFileDeleteJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [IgnoreDataMember]
        public IFileVersion FileVersion { get; set; }
    }
}
