/*
 * Names a repository for the first-time setup by a string id and a name, and is carried in
 * BasicFtbuSetupRequest.RepositoryRequest. Neither value is checked here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    [DataContract(Name = "repositoryCreationOrExtendRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepositoryCreationOrExtendRequest
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
