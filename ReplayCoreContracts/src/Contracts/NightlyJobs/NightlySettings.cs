using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// The settings of one nightly job, for the whole Core or for one machine.
    /// </summary>
    [DataContract(Name = "nightlySettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlySettings
    {
        [DataMember(Name = "isNightlyJobEnabled")]
        public bool IsNightlyJobEnabled { get; set; }
    }
}
