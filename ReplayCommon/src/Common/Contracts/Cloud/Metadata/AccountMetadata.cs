/*
 * Serves as an empty base data contract for provider account details; its KnownType entry lets
 * AzureAccountMetadata be serialized wherever this type is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Metadata
{
    [Serializable]
    [KnownType(typeof(Replay.Common.Contracts.Cloud.WindowsAzure.AzureAccountMetadata))]
    [DataContract(Name = "accountMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AccountMetadata
    {
    }
}
