/*
 * A list of QuotaSettings that serializes as the "quotaSettingsCollection" contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Quota
{
    [CollectionDataContract(Name = "quotaSettingsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class QuotaSettingsCollection : List<QuotaSettings>
    {
        public QuotaSettingsCollection() { }

        /// <summary>
        /// Copies the given settings into the new list; a null sequence makes the base List
        /// constructor throw.
        /// </summary>
        public QuotaSettingsCollection(IEnumerable<QuotaSettings> collection) : base(collection) { }
    }
}
