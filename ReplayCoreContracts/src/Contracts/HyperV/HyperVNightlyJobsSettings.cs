using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// The Core-wide settings of the Hyper-V nightly job (the clean of orphaned registry keys on the hosts).
    /// </summary>
    [DataContract(Name = "hyperVNightlyJobsSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVNightlyJobsSettings : NightlySettings
    {
    }
}
