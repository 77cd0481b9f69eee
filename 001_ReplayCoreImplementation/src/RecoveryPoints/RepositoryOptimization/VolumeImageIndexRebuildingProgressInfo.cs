/*
 * Serializable state of one index-rebuilding job, reported through the rebuilder's progress
 * callback after each step and used to resume. OffsetInOriginalIndexFile starts at long.MinValue,
 * meaning nothing has been copied. The rebuilder stores the last written block offset there, and
 * long.MaxValue once copying ends.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization 
{
    [Serializable]
    [DataContract(Name = "volumeImageIndexRebuildingProgressInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageIndexRebuildingProgressInfo {
        public VolumeImageIndexRebuildingProgressInfo() {
            OffsetInOriginalIndexFile = long.MinValue;
        }

        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId {
            get;
            set;
        }

        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp {
            get;
            set;
        }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId {
            get;
            set;
        }

        [DataMember(Name = "offsetInOriginalIndexFile")]
        public long OffsetInOriginalIndexFile {
            get;
            set;
        }

        /// <summary>
        /// Holds the remaining work, counted as 8192 per record written. Zero means the copy phase
        /// is done.
        /// </summary>
        [DataMember(Name = "totalWork")]
        public long TotalWork {
            get;
            set;
        }

        /// <summary>
        /// Zero means no new index file currently exists for the job.
        /// </summary>
        [DataMember(Name = "newIndexFileId")]
        public ulong NewIndexFileId {
            get;
            set;
        }

        [DataMember(Name = "finished")]
        public bool Finished {
            get;
            set;
        }

        [DataMember(Name = "canceled")]
        public bool Canceled {
            get;
            set;
        }
    }
}
