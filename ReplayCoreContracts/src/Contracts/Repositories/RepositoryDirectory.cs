using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A folder of a DVM repository file: its path, what it holds, which repository and file it
    /// belongs to and, for a share, the account that reaches it.
    /// </summary>
    [DataContract]
    public class RepositoryDirectory
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public RepositoryDirectoryType PathType { get; set; }

        [DataMember]
        public Guid RepositoryGuid { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }

        [DataMember]
        public Guid FileConfigurationId { get; set; }

        [DataMember]
        public string NetworkUserName { get; set; }

        [DataMember]
        public string NetworkPassword { get; set; }

        /// <summary>
        /// The path is a UNC path (\\server\share).
        /// </summary>
        public bool IsUncPath
        {
            get { return !string.IsNullOrEmpty(Path) && Path.StartsWith(@"\\", StringComparison.Ordinal); }
        }
    }
}
