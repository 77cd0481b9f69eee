/*
 * Describes one USB disk that may take the recovery key, with its disk number, size, manufacturer,
 * access path and label. DiskNumber is a string rather than a number. Lists of these disks are
 * sent as a UsbTargetCollection.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// A USB disk the recovery key can be written to.
    /// </summary>
    [DataContract(Name = "usbTarget", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UsbTarget
    {
        [DataMember(Name = "diskNumber")]
        public string DiskNumber { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "accessPath")]
        public string AccessPath { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }
    }
}
