/*
 * A child job request for one repository. It carries the ids of the file systems to check in a
 * separate collection, which stays null when unset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Checks the file systems of a repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class CheckRepositoryRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public RepositoryFileSystemIdCollection RepositoryFileSystemIdCollection { get; set; }
    }
}
