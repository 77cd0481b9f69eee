namespace Replay.Core.Contracts.Repositories
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Repositories;

    /// <summary>
    /// The summary of a repository.
    /// </summary>
    [DataContract]
    public class RepositorySummaryInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public RepositoryType RepositoryType { get; set; }
    }
}
