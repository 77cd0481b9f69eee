using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// An export of the volume images of a recovery point to a virtual machine at <see cref="Location"/>.
    /// </summary>
    [DataContract(Name = "exportJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportJobRequest : BackgroundJobRequest
    {
        public ExportJobRequest()
        {
            VolumeImageIds = new VolumeImageIdsCollection();
            Priority = ExportJobPriority.Normal;
        }

        [DataMember(Name = "volumeImageIds")]
        public VolumeImageIdsCollection VolumeImageIds { get; set; }

        [DataMember(Name = "location")]
        public VirtualMachineLocation Location { get; set; }

        [DataMember(Name = "ramInMegabytes")]
        public uint RamInMegabytes { get; set; }

        [DataMember(Name = "cpuCount")]
        public uint CpuCount { get; set; }

        [DataMember(Name = "coresPerCpu")]
        public uint CoresPerCpu { get; set; }

        /// <summary>The version of the exported system (e.g. "6.3"), for the hypervisor's guest settings.</summary>
        [DataMember(Name = "osVersion")]
        public string OSVersion { get; set; }

        [DataMember(Name = "priority")]
        public ExportJobPriority Priority { get; set; }

        /// <summary>A one-time export rather than a virtual standby one.</summary>
        [DataMember(Name = "isAdHocExport")]
        public bool IsAdHocExport { get; set; }

        [DataMember(Name = "isTriggeredFromCloud")]
        public bool IsTriggeredFromCloud { get; set; }
    }
}
