using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// Where the disks of a machine exported to Azure go: the cloud account of the storage account,
    /// its blob container and the folder in it.
    /// </summary>
    [DataContract(Name = "windowsAzureDisksLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureDisksLocation : WindowsAzureFilesLocation, IEquatable<WindowsAzureDisksLocation>
    {
        /// <summary>The same account, container and folder (names compared as Azure does: container names are lower case, folders ignore case).</summary>
        public bool Equals(WindowsAzureDisksLocation other)
        {
            return base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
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
