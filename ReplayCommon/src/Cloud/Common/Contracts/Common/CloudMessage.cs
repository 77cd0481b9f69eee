/*
 * The base of the messages the cloud sends a Core: each carries its own id, the id of the command
 * it belongs to, and when it was made, in UTC.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cloud.Common.Contracts.Common
{
    /// <summary>
    /// The KnownType attributes let the serializer read either derived message where a CloudMessage
    /// is declared.
    /// </summary>
    [Serializable]
    [KnownType(typeof(Cloud.Common.Contracts.Transfers.ForceTransferMessage))]
    [KnownType(typeof(Cloud.Common.Contracts.DRaaSPlugin.UpdateStoragePluginServiceMessage))]
    [DataContract(Name = "cloudMessage", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudMessage
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "commandId")]
        public string CommandId { get; set; }

        [DataMember(Name = "utcTimestamp")]
        public DateTime UtcTimestamp { get; set; }
    }
}
