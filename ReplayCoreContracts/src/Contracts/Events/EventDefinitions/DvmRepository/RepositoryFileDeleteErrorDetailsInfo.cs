using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.DvmRepository
{
    /// <summary>
    /// A deferred delete failed in a repository: the error and what could not be deleted.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class RepositoryFileDeleteErrorDetailsInfo : RepositoryEventDetailsInfo
    {
        public RepositoryFileDeleteErrorDetailsInfo()
        {
        }

        public RepositoryFileDeleteErrorDetailsInfo(Guid repositoryId, string repositoryName, Exception exception, ulong rpfsFileId)
            : base(repositoryId, repositoryName)
        {
            ErrorDetails = exception == null ? null : new WCFClientBase.ServerError(exception);
            RpfsFileId = rpfsFileId;
        }

        [DataMember]
        public ulong RpfsFileId { get; set; }
    }
}
