/*
 * A top-level background-job request that bundles any number of volume-creation requests into one
 * collection under a single provisioning request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    [DataContract(Name = "storageProvisioningJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StorageProvisioningJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Null unless set or present in the data; the data contract serializer does not run
        /// constructors, and there is no initializer here.
        /// </summary>
        [DataMember(Name = "createApplianceVolumeRequests")]
        public CreateApplianceVolumeJobRequestCollection CreateApplianceVolumeRequests { get; set; }
    }
}
