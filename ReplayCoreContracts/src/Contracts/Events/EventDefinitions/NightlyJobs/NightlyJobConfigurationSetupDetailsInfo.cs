/*
 * Serializable details for a failed nightly job setup, naming the job and the machine as plain
 * strings rather than ids; both are stored unchecked and may be null.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.NightlyJobs
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyJobConfigurationSetupDetailsInfo : EventDetailsInfo
    {
        public NightlyJobConfigurationSetupDetailsInfo()
        {
        }

        public NightlyJobConfigurationSetupDetailsInfo(string nightlyJobName, string machineName)
        {
            NightlyJobName = nightlyJobName;
            MachineName = machineName;
        }

        [DataMember]
        public string NightlyJobName { get; set; }

        [DataMember]
        public string MachineName { get; set; }
    }
}
