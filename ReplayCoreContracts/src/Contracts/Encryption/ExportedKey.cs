/*
 * An encryption key in exported form, with its key material as the string EncryptedKey;
 * IEncryptionKeyService.ExportKey produces it and one ImportKey overload takes it back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [Serializable]
    [DataContract(Name = "exportedKey", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportedKey
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "encryptedKey")]
        public string EncryptedKey { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }
    }
}
