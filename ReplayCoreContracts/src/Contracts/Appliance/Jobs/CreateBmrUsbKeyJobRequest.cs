/*
 * A data-contract request for a background job that writes to one target, given both as an access
 * path and as a disk number; both members travel as strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    [DataContract(Name = "createBmrUsbKeyJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateBmrUsbKeyJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "targetAccessPath")]
        public string TargetAccessPath { get; set; }

        [DataMember(Name = "targetDiskNumber")]
        public string TargetDiskNumber { get; set; }
    }
}
