using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.Azure;

namespace Replay.Core.Contracts.Cloud.Deployment.Azure
{
    /// <summary>
    /// A deploy to Azure of a machine exported there: the disks exported into the source container (and folder) are
    /// copied into the target container, in a folder of the virtual machine's name, where the machine is created.
    /// </summary>
    [DataContract(Name = "windowsAzureVirtualMachineDeploymentConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureVirtualMachineDeploymentConfiguration : CloudVirtualMachineDeploymentConfiguration
    {
        [DataMember(Name = "sourceContainer")]
        public string SourceContainer { get; set; }

        [DataMember(Name = "sourceFolder")]
        public string SourceFolder { get; set; }

        [DataMember(Name = "targetContainer")]
        public string TargetContainer { get; set; }

        /// <summary>
        /// The size of the virtual machine (one of the sizes the subscription offers in the storage account's region).
        /// </summary>
        [DataMember(Name = "roleSize")]
        public string RoleSize { get; set; }

        /// <summary>Where the export put the disks that this deploy takes.</summary>
        public WindowsAzureDisksLocation GetFullSourceVirtualMachineDisksLocation()
        {
            return new WindowsAzureDisksLocation
            {
                CloudAccountId = CloudAccountId,
                ContainerName = SourceContainer,
                FolderName = SourceFolder,
            };
        }

        /// <summary>Where this deploy puts the disks of the machine it creates.</summary>
        public WindowsAzureDisksLocation GetFullTargetVirtualMachineDisksLocation()
        {
            return new WindowsAzureDisksLocation
            {
                CloudAccountId = CloudAccountId,
                ContainerName = TargetContainer,
                FolderName = VirtualMachineName,
            };
        }
    }
}
