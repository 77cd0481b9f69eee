/*
 * An encryption key with its raw KeyData, as IEncryptionKeyService.LoadKey returns it; it has the
 * same id, name, comment and status as EncryptionKeyInfo but no lock state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [Serializable]
    [DataContract(Name = "encryptionKeyPrivate", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EncryptionKeyPrivate
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "status")]
        public EncryptionKeyStatus Status { get; set; }

        [DataMember(Name = "keyData")]
        public byte[] KeyData { get; set; }
    }
}
