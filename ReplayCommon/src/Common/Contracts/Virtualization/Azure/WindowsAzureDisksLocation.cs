using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// Where the disks of a machine exported to Azure go: the cloud account of the storage account,
    /// its blob container and the folder in it.
    /// </summary>
    [DataContract(Name = "windowsAzureDisksLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureDisksLocation : IEquatable<WindowsAzureDisksLocation>
    {
        [DataMember(Name = "cloudAccountId")]
        public Guid CloudAccountId { get; set; }

        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        [DataMember(Name = "folderName")]
        public string FolderName { get; set; }

        /// <summary>The same account, container and folder (names compared as Azure does: container names are lower case, folders ignore case).</summary>
        public bool Equals(WindowsAzureDisksLocation other)
        {
            return !ReferenceEquals(other, null) &&
                   CloudAccountId == other.CloudAccountId &&
                   string.Equals(ContainerName, other.ContainerName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(FolderName ?? string.Empty, other.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WindowsAzureDisksLocation);
        }

        public override int GetHashCode()
        {
            return CloudAccountId.GetHashCode() ^
                   (ContainerName ?? string.Empty).ToUpperInvariant().GetHashCode() ^
                   (FolderName ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(FolderName) ? ContainerName : ContainerName + "/" + FolderName;
        }

        public static bool operator ==(WindowsAzureDisksLocation left, WindowsAzureDisksLocation right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(WindowsAzureDisksLocation left, WindowsAzureDisksLocation right)
        {
            return !(left == right);
        }
    }
}
