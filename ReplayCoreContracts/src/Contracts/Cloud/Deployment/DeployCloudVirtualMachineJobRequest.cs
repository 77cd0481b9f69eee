/*
 * A background job request to deploy a virtual machine to the cloud, carrying the deployment
 * configuration and who asked for it.
 */
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Cloud.Deployment
{
    [DataContract(Name = "deployCloudVirtualMachineJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeployCloudVirtualMachineJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "configuration")]
        public CloudVirtualMachineDeploymentConfiguration Configuration { get; set; }

        /// <summary>
        /// Self or Remote; an unset value reads as Self, since Self is 0.
        /// </summary>
        [DataMember(Name = "origin")]
        public RequestOrigin Origin { get; set; }
    }
}
