using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    [DataContract]
    public class RepositoryCacheParameters
    {
        [DataMember]
        public bool FileSystemCacheEnabled { get; set; }

        /// <summary>
        /// The cache is on and was refreshed longer ago than its refresh period, or was only now
        /// turned on.
        /// </summary>
        [DataMember]
        public bool RepositoryCacheTooOld { get; set; }
    }
}
