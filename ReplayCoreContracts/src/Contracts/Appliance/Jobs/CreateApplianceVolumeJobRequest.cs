/*
 * Asks a child background job to create one appliance volume, with creation parameters for the
 * virtual disk and separate parameters for its content. As a ChildBackgroundJobRequest it belongs
 * under another job, and CreateApplianceVolumeJobRequestCollection groups several of these
 * requests.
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
    [DataContract(Name = "createApplianceVolumeJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateApplianceVolumeJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "creationParameters")]
        public VirtualDiskCreationParametersBase CreationParameters { get; set; }

        [DataMember(Name = "contentParameters")]
        public VirtualDiskContentParameters ContentParameters { get; set; }
    }
}
