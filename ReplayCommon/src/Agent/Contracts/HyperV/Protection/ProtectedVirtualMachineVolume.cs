using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Agent.Contracts.HyperV.Protection
{
    /// <summary>
    /// A volume of a protected Hyper-V machine (by its GUID name) and its protected files.
    /// </summary>
    [DataContract(Name = "protectedVirtualMachineVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProtectedVirtualMachineVolume
    {
        public ProtectedVirtualMachineVolume()
        {
        }

        public ProtectedVirtualMachineVolume(string volumeGuidName, VolumeFilesCollection volumeFiles)
        {
            VolumeGuidName = volumeGuidName;
            VolumeFiles = volumeFiles;
        }

        [DataMember(Name = "volumeGuidName")]
        public string VolumeGuidName { get; set; }

        [DataMember(Name = "volumeFiles")]
        public VolumeFilesCollection VolumeFiles { get; set; }
    }
}
