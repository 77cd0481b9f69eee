using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Renumbers file versions of a repository that share an epoch number.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class FixRepeatedEpochNumbersJobRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
