using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A mail store of the agent's Exchange server, with the paths as the agent shows them.
    /// </summary>
    [DataContract(Name = "mailStore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MailStore : MailStoreBase
    {
        [DataMember(Name = "displayExchangeDatabasePath", Order = 1)]
        public string DisplayExchangeDatabasePath { get; set; }

        [DataMember(Name = "displayLogFilePath", Order = 2)]
        public string DisplayLogFilePath { get; set; }

        [DataMember(Name = "displaySystemPath", Order = 3)]
        public string DisplaySystemPath { get; set; }
    }
}
