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
        [DataMember(Name = "displayExchangeDatabasePath")]
        public string DisplayExchangeDatabasePath { get; set; }

        [DataMember(Name = "displayLogFilePath")]
        public string DisplayLogFilePath { get; set; }

        [DataMember(Name = "displaySystemPath")]
        public string DisplaySystemPath { get; set; }
    }
}
