/*
 * Asks for a new repository on the appliance, giving its type, the IsReplicationOnly flag, its
 * name and the parameters of the virtual disk to create for it. It is the argument of
 * IApplianceServiceBase.CreateApplianceRepository, and this type checks none of the values.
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
    [DataContract(Name = "createApplianceRepositoryRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateApplianceRepositoryRequest
    {
        [DataMember(Name = "repositoryType")]
        public RepositoryType RepositoryType { get; set; }

        [DataMember(Name = "isReplicationOnly")]
        public bool IsReplicationOnly { get; set; }

        [DataMember(Name = "repositoryName")]
        public string RepositoryName { get; set; }

        [DataMember(Name = "virtualDiskCreationParameters")]
        public VirtualDiskCreationParametersBase VirtualDiskCreationParameters { get; set; }
    }
}
