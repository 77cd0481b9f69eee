/*
 * Holds the two log rotation values and checks each against inclusive bounds kept as constants.
 * IsValid passes only when both checks pass.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Logging
{
    /// <summary>
    /// Log rotation: the size at which the log file is archived and how many archives are kept.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/logging")]
    public class LogTargetSettings
    {
        public const long MinArchiveAboveSize = 26214400L;
        public const long MaxArchiveAboveSize = 1073741824L;
        public const int MinArchiveFilesCount = 3;
        public const int MaxArchiveFilesCount = 100;

        [DataMember]
        public long ArchiveAboveSize { get; set; }

        [DataMember]
        public int MaxArchiveFiles { get; set; }

        /// <summary>
        /// Both ends are included. 26214400 and 1073741824 pass. 26214399, and the default 0, fail.
        /// </summary>
        public bool IsArchiveSizeValid()
        {
            return ArchiveAboveSize >= MinArchiveAboveSize && ArchiveAboveSize <= MaxArchiveAboveSize;
        }

        public bool IsValid()
        {
            return IsArchiveSizeValid() && IsArchiveFilesCountValid();
        }

        /// <summary>
        /// Both ends are included, so 3 and 100 pass while 2 and 101 fail. An unset value of 0
        /// fails, which makes IsValid false.
        /// </summary>
        public bool IsArchiveFilesCountValid()
        {
            return MaxArchiveFiles >= MinArchiveFilesCount && MaxArchiveFiles <= MaxArchiveFilesCount;
        }
    }
}
