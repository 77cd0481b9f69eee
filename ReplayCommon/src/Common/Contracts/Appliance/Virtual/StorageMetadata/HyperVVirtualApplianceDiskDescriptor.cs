/*
 * Hyper-V disk descriptor that stores the folder of its disk file and derives the shared name and
 * target fields from one file path; the empty constructor leaves every field for the serializer.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// A VHDX disk of the virtual appliance on Hyper-V, named by its file.
    /// </summary>
    [DataContract(Name = "hyperVVirtualApplianceDiskDescriptor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualApplianceDiskDescriptor : VirtualApplianceDiskDescriptorBase
    {
        public HyperVVirtualApplianceDiskDescriptor()
        {
        }

        public HyperVVirtualApplianceDiskDescriptor(string fileFullPath)
        {
            // For C:\VMs\App\disk1.vhdx, FullPath becomes C:\VMs\App (the folder, not the file),
            // Name disk1.vhdx, TargetPath C:\VMs and TargetFolder App.
            FullPath = Path.GetDirectoryName(fileFullPath);
            Name = Path.GetFileName(fileFullPath);
            TargetPath = Path.GetDirectoryName(FullPath);
            TargetFolder = Path.GetFileName(FullPath);
        }

        [DataMember(Name = "fullPath")]
        public string FullPath { get; set; }
    }
}
