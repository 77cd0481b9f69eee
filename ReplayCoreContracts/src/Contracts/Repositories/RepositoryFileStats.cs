using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Space of one repository file.
    /// </summary>
    [DataContract]
    public class RepositoryFileStats
    {
        [DataMember]
        public ulong TotalSize { get; set; }

        [DataMember]
        public ulong UsedSize { get; set; }

        [DataMember]
        public ulong FreeSize { get; set; }

        [DataMember]
        public ulong TotalRecords { get; set; }

        /// <summary>
        /// Gets or sets the records of the file that are in use (the highest record id handed out).
        /// </summary>
        [DataMember]
        public ulong AllocatedRecords { get; set; }

        /// <summary>
        /// Gets or sets the device id of the file system of the dedupe volume that the file holds.
        /// </summary>
        [DataMember]
        public ushort FileSystemDeviceId { get; set; }
    }
}
