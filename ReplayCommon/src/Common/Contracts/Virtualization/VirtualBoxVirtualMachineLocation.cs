using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to a VirtualBox folder on this Core, with the account the machine is registered for.
    /// </summary>
    [DataContract(Name = "virtualBoxVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualBoxVirtualMachineLocation : VirtualMachineLocation
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>The folder of the machine: <see cref="Path"/> with the machine's name.</summary>
        public string FullTargetPath
        {
            get { return string.IsNullOrEmpty(Name) ? Path : global::System.IO.Path.Combine(Path ?? string.Empty, Name); }
        }

        /// <summary>Two locations are the same target when they are the same place (host and folder, ignoring case), whatever machine goes there.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as VirtualBoxVirtualMachineLocation;
            return other != null && other.GetType() == GetType() &&
                   string.Equals(Path, other.Path, global::System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ((Path ?? string.Empty).ToUpperInvariant()).GetHashCode();
        }

        public override string DisplayExportTypeName
        {
            get { return "VirtualBox"; }
        }

        public override string ToString()
        {
            return FullTargetPath;
        }
    }
}
