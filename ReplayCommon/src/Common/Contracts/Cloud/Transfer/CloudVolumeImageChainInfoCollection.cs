/*
 * Provides a serializable list of chain entries. Order is whatever the caller adds; nothing here
 * sorts the entries or checks that the links form one unbroken chain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Transfer
{
    [Serializable]
    [CollectionDataContract(Name = "cloudVolumeImageChainInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudVolumeImageChainInfoCollection : List<CloudVolumeImageChainInfo>
    {
        public CloudVolumeImageChainInfoCollection()
        {
        }

        public CloudVolumeImageChainInfoCollection(IEnumerable<CloudVolumeImageChainInfo> items)
            : base(items)
        {
        }

    }
}
