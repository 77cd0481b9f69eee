using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using WCFClientBase;

namespace Replay.Agent.Contracts.Exchange
{
    /// <summary>
    /// The progress of a start/stop services command on an Exchange server.
    /// </summary>
    [DataContract(Name = "exchangeServerCommandStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServerCommandStatus
    {
        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }

        [DataMember(Name = "processedServices")]
        public List<string> ProcessedServices { get; set; }

        [DataMember(Name = "excludedServices")]
        public List<string> ExcludedServices { get; set; }
    }
}
