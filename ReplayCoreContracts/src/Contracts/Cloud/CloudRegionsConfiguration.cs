/*
 * Region lists for Azure and Rackspace held under one data contract. Neither collection is
 * initialized here, so either can be null after construction or deserialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Rackspace;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Core.Contracts.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudRegionsConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudRegionsConfiguration
    {
        [DataMember(Name = "azureRegions")]
        public AzureRegionsCollection AzureRegions { get; set; }

        [DataMember(Name = "rackspaceRegions")]
        public RackspaceRegionsCollection RackspaceRegions { get; set; }
    }
}
