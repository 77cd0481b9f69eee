using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// The state of the first-time setup job: its status and the phase it is in.
    /// </summary>
    [DataContract(Name = "basicFtbuSetupJobState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BasicFtbuSetupJobState
    {
        [DataMember(Name = "status")]
        public JobStatus Status { get; set; }

        [DataMember(Name = "phase")]
        public string Phase { get; set; }
    }
}
