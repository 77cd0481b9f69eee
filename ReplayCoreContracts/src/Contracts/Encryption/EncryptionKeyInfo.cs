/*
 * Public description of an encryption key, without its key data, as IEncryptionKeyService returns
 * it; the DataMember names fix lowercase wire names independent of the property names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [Serializable]
    [DataContract(Name = "encryptionKeyInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EncryptionKeyInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "status")]
        public EncryptionKeyStatus Status { get; set; }

        [DataMember(Name = "isLocked")]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Nullable, so it is null when no expiry time is set.
        /// </summary>
        [DataMember(Name = "unlockExpiration")]
        public DateTime? UnlockExpiration { get; set; }
    }
}
