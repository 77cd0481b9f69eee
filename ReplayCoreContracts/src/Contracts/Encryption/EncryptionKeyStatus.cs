/*
 * Status of an encryption key, by which IEncryptionKeyService.GetKeys filters;
 * ChangeKeyStatusToReplication and ChangeKeyStatusToUniversal move a key between two of these
 * values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [DataContract(Name = "encryptionKeyStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum EncryptionKeyStatus
    {
        [EnumMember]
        Default,
        [EnumMember]
        Universal,
        [EnumMember]
        Replication,
        [EnumMember]
        Failover,
        [EnumMember]
        Such
    }
}
