using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to an ESXi server or a vCenter: the server and account, and where in its inventory the machine goes.
    /// </summary>
    [DataContract(Name = "vmwareEsxVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VmwareEsxVirtualMachineLocation : VirtualMachineLocation, IVmwareEsxVirtualMachineLocation
    {
        public VmwareEsxVirtualMachineLocation()
        {
            DiskStorageMappings = new List<DiskStorageMapping>();
        }

        [DataMember(Name = "vcenterHost")]
        public string VcenterHost { get; set; }

        [DataMember(Name = "vcenterPort")]
        public int VcenterPort { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "datacenterId")]
        public string DatacenterId { get; set; }

        [DataMember(Name = "computeResourceId")]
        public string ComputeResourceId { get; set; }

        [DataMember(Name = "resourcePoolId")]
        public string ResourcePoolId { get; set; }

        [DataMember(Name = "datastoreId")]
        public string DatastoreId { get; set; }

        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "virtualMachineVersion")]
        public int VirtualMachineVersion { get; set; }

        [DataMember(Name = "allocationPolicy")]
        public VmwareEsxDiskAllocation AllocationPolicy { get; set; }

        [DataMember(Name = "provisioning")]
        public VmwareEsxDiskProvisioning Provisioning { get; set; }

        [DataMember(Name = "diskStorageMappings")]
        public List<DiskStorageMapping> DiskStorageMappings { get; set; }

        /// <summary>
        /// Whether the exported machine starts with UEFI secure boot.
        /// </summary>
        [DataMember(Name = "secureBoot")]
        public bool SecureBoot { get; set; }

        /// <summary>
        /// The transport modes to write the disks with; the exporter sets it from the vSphere settings.
        /// </summary>
        public string PreferredTransport { get; set; }

        /// <summary>Two locations are the same target when they are the same place (host and folder, ignoring case), whatever machine goes there.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as VmwareEsxVirtualMachineLocation;
            return other != null && other.GetType() == GetType() &&
                   string.Equals(VcenterHost, other.VcenterHost, global::System.StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(DatacenterId, other.DatacenterId, global::System.StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ComputeResourceId, other.ComputeResourceId, global::System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ((VcenterHost ?? string.Empty).ToUpperInvariant() + "|" + (DatacenterId ?? string.Empty).ToUpperInvariant() + "|" + (ComputeResourceId ?? string.Empty).ToUpperInvariant()).GetHashCode();
        }

        public override string DisplayExportTypeName
        {
            get { return "ESXi"; }
        }
    }
}
