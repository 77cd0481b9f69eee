namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.CollectionDataContracts;

    /// <summary>
    /// Asks for a search for files in the recovery points of an agent.
    /// </summary>
    [DataContract]
    public class FileSearchRequest
    {
        public FileSearchRequest()
        {
            FileMasks = new StringCollection();
            Locations = new StringCollection();
        }

        /// <summary>
        /// Gets or sets the id the search is known by afterwards; the Core chooses one when it is empty.
        /// </summary>
        [DataMember]
        public Guid SearchId { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        /// <summary>
        /// Gets or sets the masks (with * and ?) of the names of the files to find.
        /// </summary>
        [DataMember]
        public StringCollection FileMasks { get; set; }

        /// <summary>
        /// Gets or sets the folders to search (such as "C:\Users"); none means everywhere.
        /// </summary>
        [DataMember]
        public StringCollection Locations { get; set; }

        [DataMember]
        public bool IsIncludingSubdirectories { get; set; }

        /// <summary>
        /// Gets or sets the oldest creation time of the recovery points to search.
        /// </summary>
        [DataMember]
        public DateTime FromDate { get; set; }

        /// <summary>
        /// Gets or sets the newest creation time of the recovery points to search.
        /// </summary>
        [DataMember]
        public DateTime ToDate { get; set; }

        /// <summary>
        /// Gets or sets whether the oldest recovery points are searched first.
        /// </summary>
        [DataMember]
        public bool IsReverseOrder { get; set; }

        /// <summary>
        /// Gets or sets whether NTFS volumes are read directly instead of being mounted.
        /// </summary>
        [DataMember]
        public bool IsNonMountingNtfs { get; set; }
    }
}
