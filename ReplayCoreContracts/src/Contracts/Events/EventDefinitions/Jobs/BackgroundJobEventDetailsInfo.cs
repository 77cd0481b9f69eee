using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// The readable type and the summary of the job an event is about.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class BackgroundJobEventDetailsInfo : EventDetailsInfo
    {
        public BackgroundJobEventDetailsInfo()
        {
        }

        public BackgroundJobEventDetailsInfo(string jobType, string jobSummary)
        {
            JobType = jobType;
            JobSummary = jobSummary;
        }

        [DataMember]
        public string JobType { get; set; }

        [DataMember]
        public string JobSummary { get; set; }
    }
}
