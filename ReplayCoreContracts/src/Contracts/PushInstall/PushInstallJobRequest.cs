using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// Installs the agent on the machines given, at most SimultaneousJobsCount at a time; with AddClusterRequest,
    /// adds their cluster once they are done.
    /// </summary>
    [DataContract(Name = "pushInstallJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallJobRequest : BackgroundJobRequest
    {
        public PushInstallJobRequest()
        {
            Machines = new PushInstallMachinesCollection();
        }

        [DataMember(Name = "machines")]
        public PushInstallMachinesCollection Machines { get; set; }

        [DataMember(Name = "addClusterRequest")]
        public AddClusterRequest AddClusterRequest { get; set; }

        [DataMember(Name = "simultaneousJobsCount")]
        public int SimultaneousJobsCount { get; set; }
    }
}
