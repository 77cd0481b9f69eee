using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// Runs the deferred delete of one repository for at most MaxJobDurationTime.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class NightlyDeferredDeleteJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public TimeSpan MaxJobDurationTime { get; set; }
    }
}
