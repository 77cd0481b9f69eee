/*
 * A background job request naming a repository by id and the read check targets that apply. As an
 * IRepositoryBackgroundJobRequest, it exposes the id through that interface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Checks the integrity of a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class CheckRepositoryIntegrityJobRequest : BackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public Replay.Core.Contracts.RecoveryPoints.Checks.ReadCheckTargets Targets { get; set; }
    }
}
