using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to a VMware Workstation folder (local or a network share) with the account that may write there.
    /// </summary>
    [DataContract(Name = "vmwareWorkstationVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VmwareWorkstationVirtualMachineLocation : VirtualMachineLocation, IVmwareWorkstationVirtualMachineLocation
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>The hardware version of the machine to create.</summary>
        [DataMember(Name = "version")]
        public VmwareVersion Version { get; set; }

        /// <summary>The folder of the machine: <see cref="Path"/> with the machine's name.</summary>
        public string FullTargetPath
        {
            get { return string.IsNullOrEmpty(Name) ? Path : global::System.IO.Path.Combine(Path ?? string.Empty, Name); }
        }

        /// <summary>Two locations are the same target when they are the same place (host and folder, ignoring case), whatever machine goes there.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as VmwareWorkstationVirtualMachineLocation;
            return other != null && other.GetType() == GetType() &&
                   string.Equals(Path, other.Path, global::System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ((Path ?? string.Empty).ToUpperInvariant()).GetHashCode();
        }

        public override string DisplayExportTypeName
        {
            get { return "VMware Workstation"; }
        }

        public override string ToString()
        {
            return FullTargetPath;
        }
    }
}
