using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The child job that shows the export of one volume within an export job.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class VolumeExportJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public VolumeName VolumeName { get; set; }

        /// <summary>
        /// The cancellation of the parent export job.
        /// </summary>
        [IgnoreDataMember]
        public CancellationToken CancellationToken { get; set; }
    }
}
