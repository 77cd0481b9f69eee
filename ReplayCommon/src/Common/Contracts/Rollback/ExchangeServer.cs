/*
 * Describes one mail server whose stores are remounted around a restore, holding storage groups
 * for the older layout and flat mail stores for the newer one side by side.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "exchangeServer", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServer
    {
        public ExchangeServer()
        {
            StorageGroups = new Exchange2007StorageGroupsCollection();
            MailStores = new Exchange2010MailStoresCollection();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so both collections exist before the
        /// version is set.
        /// </summary>
        public ExchangeServer(ExchangeServerVersion exchangeServerVersion) : this()
        {
            ExchangeServerVersion = exchangeServerVersion;
        }

        [DataMember(Name = "exchangeServerVersion")]
        public ExchangeServerVersion ExchangeServerVersion { get; set; }

        [DataMember(Name = "storageGroups")]
        public Exchange2007StorageGroupsCollection StorageGroups { get; set; }

        [DataMember(Name = "mailStores")]
        public Exchange2010MailStoresCollection MailStores { get; set; }

        /// <summary>
        /// Credentials has no default and stays null unless a caller sets it.
        /// </summary>
        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }
    }
}
