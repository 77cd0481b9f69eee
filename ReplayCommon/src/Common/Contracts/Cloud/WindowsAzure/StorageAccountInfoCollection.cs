/*
 * Provides a serializable list of StorageAccountInfo under its own collection contract name; the
 * second constructor copies the given sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [CollectionDataContract(Name = "storageAccountInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StorageAccountInfoCollection : List<StorageAccountInfo>
    {
        public StorageAccountInfoCollection()
        {
        }

        public StorageAccountInfoCollection(IEnumerable<StorageAccountInfo> items)
            : base(items)
        {
        }

    }
}
