/*
 * A top-level background job request for a tape backup that gives a session name and a maximum
 * segment size in megabytes.
 */
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "tapeBackupJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TapeBackupJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "sessionName")]
        public string SessionName { get; set; }

        /// <summary>
        /// The type is a signed int, so it does not rule out zero or negative sizes.
        /// </summary>
        [DataMember(Name = "maxSegmentSizeMB")]
        public int MaxSegmentSizeMB { get; set; }
    }
}
