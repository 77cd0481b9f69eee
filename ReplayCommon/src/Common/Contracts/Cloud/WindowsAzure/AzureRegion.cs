/*
 * Describes an Azure region by its display name and its endpoint suffix, the same kind of value
 * that WindowsAzureCredentials and AzureAccountMetadata carry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "azureRegion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AzureRegion
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "endpointSuffix")]
        public string EndpointSuffix { get; set; }
        
        public AzureRegion()
        {
        }
        
        /// <summary>
        /// Copies both arguments as given, with no checks; the parameterless constructor above
        /// leaves both values null.
        /// </summary>
        public AzureRegion(string name, string endpointSuffix)
        {
            Name = name;
            EndpointSuffix = endpointSuffix;
        }
    }
}
