using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange server that is a member of a database availability group.
    /// </summary>
    [DataContract(Name = "exchangeDatabaseAvailabilityGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeDatabaseAvailabilityGroup : ExchangeServer
    {
        public ExchangeDatabaseAvailabilityGroup()
        {
            Members = new List<string>();
        }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "members", Order = 2)]
        public List<string> Members { get; set; }
    }
}
