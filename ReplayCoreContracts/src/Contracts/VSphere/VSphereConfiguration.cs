using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Settings of the Core's work with ESXi servers and vCenters.
    /// </summary>
    [DataContract(Name = "vsphereConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VSphereConfiguration
    {
        public VSphereConfiguration()
        {
            ConnectionLifetime = TimeSpan.FromMinutes(20);
            MaxRetries = 3;
            ShutdownTimeout = TimeSpan.FromMinutes(10);
            ParallelProtectVirtualMachineJobsCount = 5;
            PreferredTransport = string.Empty;
            PreferredTransportForExport = string.Empty;
        }

        /// <summary>
        /// How long an unused connection to a server is kept open.
        /// </summary>
        [DataMember]
        public TimeSpan ConnectionLifetime { get; set; }

        /// <summary>
        /// How many times a read or write of a virtual disk is tried before it fails.
        /// </summary>
        [DataMember]
        public int MaxRetries { get; set; }

        /// <summary>
        /// How long a guest shutdown may take before the virtual machine is powered off.
        /// </summary>
        [DataMember]
        public TimeSpan ShutdownTimeout { get; set; }

        /// <summary>
        /// How many virtual machines are protected at once by one protection job.
        /// </summary>
        [DataMember]
        public int ParallelProtectVirtualMachineJobsCount { get; set; }

        /// <summary>
        /// Transport modes to try, in order, for the disks of protected virtual machines, e.g. "hotadd:nbdssl";
        /// empty lets the virtual disk library choose.
        /// </summary>
        [DataMember]
        public string PreferredTransport { get; set; }

        /// <summary>
        /// Transport modes to try when exporting to an ESXi server.
        /// </summary>
        [DataMember]
        public string PreferredTransportForExport { get; set; }
    }
}
