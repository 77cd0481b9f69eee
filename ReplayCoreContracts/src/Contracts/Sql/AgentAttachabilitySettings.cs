using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The nightly attachability check setting of one protected machine.
    /// </summary>
    [DataContract(Name = "agentAttachabilitySettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentAttachabilitySettings : NightlySettings
    {
    }
}
