using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// Where the disks of a machine exported to Azure go: the cloud account of the storage account,
    /// its blob container and the folder in it.
    /// </summary>
    [DataContract(Name = "windowsAzureDisksLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureDisksLocation
    {
        [DataMember(Name = "cloudAccountId")]
        public Guid CloudAccountId { get; set; }

        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        [DataMember(Name = "folderName")]
        public string FolderName { get; set; }
    }
}
