/*
 * Serializable per-agent job summary holding a display name, the agent's protected volumes and its
 * job statistics; each member stays null until set.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The jobs of one machine by type.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class AgentJobsSummary
    {
        [DataMember]
        public string AgentDisplayName { get; set; }

        [DataMember]
        public Replay.Common.Contracts.CollectionDataContracts.StringCollection ProtectedVolumes { get; set; }

        [DataMember]
        public JobsStatisticCollection JobsSummary { get; set; }
    }
}
