using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Reads every recovery point of a repository to check it.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class CheckRepositoryReadRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
