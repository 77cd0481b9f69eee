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
