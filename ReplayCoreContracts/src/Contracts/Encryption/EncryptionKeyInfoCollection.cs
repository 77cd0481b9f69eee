/*
 * List of key descriptions that serializes as a named collection contract; the second constructor
 * copies the given items into a new list, sharing the EncryptionKeyInfo objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [Serializable]
    [CollectionDataContract(Name = "encryptionKeyInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EncryptionKeyInfoCollection : List<EncryptionKeyInfo>
    {
        public EncryptionKeyInfoCollection()
        {
        }

        public EncryptionKeyInfoCollection(IEnumerable<EncryptionKeyInfo> items)
            : base(items)
        {
        }

    }
}
