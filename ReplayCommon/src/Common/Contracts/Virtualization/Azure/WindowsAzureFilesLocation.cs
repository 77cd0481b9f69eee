using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// A folder of a blob container of the storage account of a cloud account.
    /// </summary>
    [DataContract(Name = "windowsAzureFilesLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(WindowsAzureDisksLocation))]
    public class WindowsAzureFilesLocation : IEquatable<WindowsAzureFilesLocation>
    {
        [DataMember(Name = "cloudAccountId")]
        public Guid CloudAccountId { get; set; }

        [DataMember(Name = "containerName")]
        public string ContainerName { get; set; }

        [DataMember(Name = "folderName")]
        public string FolderName { get; set; }

        /// <summary>The same account, container and folder (names compared as Azure does: container names are lower case, folders ignore case).</summary>
        public bool Equals(WindowsAzureFilesLocation other)
        {
            return !ReferenceEquals(other, null) &&
                   CloudAccountId == other.CloudAccountId &&
                   string.Equals(ContainerName, other.ContainerName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(FolderName ?? string.Empty, other.FolderName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WindowsAzureFilesLocation);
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
    }
}
