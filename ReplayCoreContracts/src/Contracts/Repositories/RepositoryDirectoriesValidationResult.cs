using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The folders of the repositories found in a configuration backup, each with whether it holds
    /// the repository's files and can be used.
    /// </summary>
    [DataContract]
    public class RepositoryDirectoriesValidationResult
    {
        public RepositoryDirectoriesValidationResult()
        {
            Directories = new Dictionary<RepositoryDirectory, bool>();
        }

        [DataMember]
        public Dictionary<RepositoryDirectory, bool> Directories { get; set; }
    }
}
