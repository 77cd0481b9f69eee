/*
 * A top-level serializable request that names the repository only by id and carries one flag for
 * the job.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Brings an O3E repository back after its server restarted.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EPhantomRepositoryReanimateJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// False unless set; the request itself does nothing with the value and only carries it to
        /// the job.
        /// </summary>
        [DataMember]
        public bool WillRunMaintenance { get; set; }
    }
}
