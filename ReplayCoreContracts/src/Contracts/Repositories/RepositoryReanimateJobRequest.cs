using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Brings a repository back after its engine crashed.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RepositoryReanimateJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
