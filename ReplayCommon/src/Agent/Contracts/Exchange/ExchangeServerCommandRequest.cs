using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Exchange
{
    /// <summary>
    /// Asks the agent to start or stop the Exchange services of its server, within a time limit.
    /// </summary>
    [DataContract(Name = "exchangeServerCommandRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServerCommandRequest
    {
        [DataMember(Name = "commandName")]
        public ExchangeServerCommandName CommandName { get; set; }

        [DataMember(Name = "operationTimeout")]
        public TimeSpan OperationTimeout { get; set; }
    }
}
