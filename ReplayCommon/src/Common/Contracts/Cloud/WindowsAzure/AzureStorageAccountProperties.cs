/*
 * Holds the name, location and resource group of one storage account, as
 * GetAzureStorageAccountProperties returns them; all three are unchecked strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "azureStorageAccountProperties", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AzureStorageAccountProperties
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "resourceGroup")]
        public string ResourceGroup { get; set; }
    }
}
