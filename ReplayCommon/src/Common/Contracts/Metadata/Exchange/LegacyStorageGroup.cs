/*
 * Adds the shown log and system paths and the list of mail stores to a storage group of the
 * agent's own Exchange 2007 server.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A storage group of the agent's Exchange 2007 server.
    /// </summary>
    [DataContract(Name = "legacyStorageGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LegacyStorageGroup : LegacyStorageGroupBase
    {
        public LegacyStorageGroup()
        {
            // Starts empty so callers can add stores at once; DataContractSerializer does not run
            // constructors, so a deserialized group may still hold null here.
            MailStores = new List<LegacyMailStore>();
        }

        [DataMember(Name = "displayLogFilePath", Order = 1)]
        public string DisplayLogFilePath { get; set; }

        [DataMember(Name = "displaySystemPath", Order = 2)]
        public string DisplaySystemPath { get; set; }

        [DataMember(Name = "mailStores", Order = 3)]
        public List<LegacyMailStore> MailStores { get; set; }
    }
}
