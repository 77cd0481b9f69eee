using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// Whether a nightly job is enabled for one machine, and whether it has more settings for it.
    /// </summary>
    [DataContract(Name = "nightlyJobSettingsState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobSettingsState
    {
        [DataMember(Name = "nightlyJobId")]
        public NightlyJobId NightlyJobId { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "hasSettings")]
        public bool HasSettings { get; set; }
    }
}
