using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// Writes the structure of a repository as XML to a file (a child of the diagnostic info job).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class DumpRepositoryStructureJobRequest : ChildBackgroundJobRequest, IRepositoryBackgroundJobRequest
    {
        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public string DumpFileName { get; set; }
    }
}
