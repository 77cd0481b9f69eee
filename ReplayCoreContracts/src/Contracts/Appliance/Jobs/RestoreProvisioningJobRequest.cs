/*
 * A top-level background-job request with the same single member as
 * RestoreApplianceConfigurationJobRequest, a list of repository volume mount points that stays
 * null until assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    [DataContract(Name = "restoreProvisioningJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RestoreProvisioningJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "repositoryVolumeMountPoints")]
        public List<string> RepositoryVolumeMountPoints { get; set; }
    }
}
