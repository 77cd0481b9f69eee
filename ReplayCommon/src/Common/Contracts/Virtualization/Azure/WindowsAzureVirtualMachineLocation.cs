using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// An export to Azure: the machine's disks are uploaded as page blobs to <see cref="DisksLocation"/>.
    /// </summary>
    [DataContract(Name = "windowsAzureVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureVirtualMachineLocation : VirtualMachineLocation, IWindowsAzureVirtualMachineLocation
    {
        [DataMember(Name = "disksLocation")]
        public WindowsAzureDisksLocation DisksLocation { get; set; }

        public override string DisplayExportTypeName
        {
            get { return "Azure"; }
        }
    }
}
