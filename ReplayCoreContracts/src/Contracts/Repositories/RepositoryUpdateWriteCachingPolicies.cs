/*
 * Data contract that carries a batch of write caching policies, each of which pairs a repository
 * file id with a policy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Replay.Core.Contracts.Repositories
{
    [DataContract]
    public class RepositoryUpdateWriteCachingPolicies
    {
        public RepositoryUpdateWriteCachingPolicies()
        {
            // Starts empty, so a request can be filled item by item without a null check.
            WriteCachingPolicies = new Collection<RepositoryWriteCachingPolicy>();
        }

        [DataMember]
        public Collection<RepositoryWriteCachingPolicy> WriteCachingPolicies { get; set; }
    }
}
