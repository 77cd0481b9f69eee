using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// The settings of the operating system's SNMP agent: the community it answers and the hosts its traps go to.
    /// </summary>
    [DataContract(Name = "systemSnmpAgentConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SystemSnmpAgentConfiguration
    {
        [DataMember(Name = "communityName")]
        public string CommunityName { get; set; }

        [DataMember(Name = "trapDestinations")]
        public List<string> TrapDestinations { get; set; }
    }
}
