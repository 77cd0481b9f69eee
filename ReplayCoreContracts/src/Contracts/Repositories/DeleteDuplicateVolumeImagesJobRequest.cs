using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Deletes volume images stored twice in a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class DeleteDuplicateVolumeImagesJobRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }
    }
}
