/*
 * Provides a serializable list of AzureRegion with its own collection contract name; the second
 * constructor copies the given sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [CollectionDataContract(Name = "azureRegionsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AzureRegionsCollection : List<AzureRegion>
    {
        public AzureRegionsCollection()
        {
        }

        public AzureRegionsCollection(IEnumerable<AzureRegion> items)
            : base(items)
        {
        }

    }
}
