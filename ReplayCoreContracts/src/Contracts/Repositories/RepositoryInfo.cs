using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The summary of a repository with its space savings and optimization state.
    /// </summary>
    [DataContract]
    public class RepositoryInfo : RepositorySummaryInfo
    {
        [DataMember]
        public RepositoryStats Stats { get; set; }

        [DataMember]
        public RepositoryOptimizationState OptimizationState { get; set; }
    }
}
