using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Clusters;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// A request to deploy the agent to machines.
    /// </summary>
    [DataContract(Name = "pushInstallRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallRequest
    {
        public PushInstallRequest()
        {
            Machines = new Collection<PushInstallMachine>();
        }

        [DataMember(Name = "machines")]
        public Collection<PushInstallMachine> Machines { get; set; }

        /// <summary>Gets or sets the cluster to add once the agents are deployed, if any.</summary>
        [DataMember(Name = "addClusterRequest")]
        public AddClusterRequest AddClusterRequest { get; set; }
    }
}
