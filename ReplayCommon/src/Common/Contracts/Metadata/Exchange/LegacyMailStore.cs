using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A mail store of a storage group of the agent's Exchange 2007 server.
    /// </summary>
    [DataContract(Name = "legacyMailStore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LegacyMailStore : LegacyMailStoreBase
    {
        [DataMember(Name = "displayExchangeDatabasePath", Order = 1)]
        public string DisplayExchangeDatabasePath { get; set; }
    }
}
