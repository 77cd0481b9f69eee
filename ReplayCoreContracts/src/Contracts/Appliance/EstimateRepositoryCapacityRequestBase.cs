/*
 * Describes a repository for a size estimate with a string id, the IsReplicationOnly flag and the
 * repository type. IApplianceServiceBase takes this same type for both
 * GetEstimatedRepositoryCapacity and GetEstimatedRepositoryExpandSize. It is a plain, unsealed
 * class, so derived requests can add fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Appliance.Jobs;

namespace Replay.Core.Contracts.Appliance
{
    [DataContract(Name = "estimateRepositoryCapacityRequestBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EstimateRepositoryCapacityRequestBase
    {
        [DataMember(Name = "repositoryId")]
        public string RepositoryId { get; set; }

        [DataMember(Name = "isReplicationOnly")]
        public bool IsReplicationOnly { get; set; }

        [DataMember(Name = "repositoryType")]
        public RepositoryType RepositoryType { get; set; }
    }
}
