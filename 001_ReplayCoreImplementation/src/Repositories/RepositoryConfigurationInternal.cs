using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// One entry of the repositories list written into the data folders of the DVM repositories:
    /// the repository's id and its configuration.
    /// </summary>
    [DataContract(Name = "RepositoryConfiguration", Namespace = "http://replay.com/repositories")]
    public class RepositoryConfigurationInternal
    {
        public RepositoryConfigurationInternal()
        {
        }

        public RepositoryConfigurationInternal(RepositoryConfiguration configuration)
        {
            Configuration = configuration;
            RepositoryId = configuration == null ? Guid.Empty : configuration.Id;
        }

        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public RepositoryConfiguration Configuration { get; set; }
    }
}
