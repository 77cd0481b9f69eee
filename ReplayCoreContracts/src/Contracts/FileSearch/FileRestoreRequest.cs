namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks to restore files found by a search into a folder of the Core.
    /// </summary>
    [DataContract]
    public class FileRestoreRequest
    {
        public FileRestoreRequest()
        {
            FileIds = new List<Guid>();
        }

        /// <summary>
        /// Gets or sets the id the restore is known by afterwards; the Core chooses one when it is empty.
        /// </summary>
        [DataMember]
        public Guid RestoreId { get; set; }

        /// <summary>
        /// Gets or sets the id of the search that found the files.
        /// </summary>
        [DataMember]
        public Guid SearchId { get; set; }

        /// <summary>
        /// Gets or sets the ids of the found files to restore.
        /// </summary>
        [DataMember]
        public List<Guid> FileIds { get; set; }

        /// <summary>
        /// Gets or sets the folder to restore the files into; each keeps its path below it.
        /// </summary>
        [DataMember]
        public string TargetPath { get; set; }
    }
}
