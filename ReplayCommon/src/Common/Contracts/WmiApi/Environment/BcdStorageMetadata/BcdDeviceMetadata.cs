using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata
{
    /// <summary>
    /// A device that a boot configuration entry points to.
    /// </summary>
    [DataContract(Name = "bcdDeviceMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BcdDeviceMetadata
    {
        /// <summary>
        /// The path of the device, as the volume's device id or GUID name.
        /// </summary>
        [DataMember(Name = "deviceDiskPath", Order = 1)]
        public string DeviceDiskPath { get; set; }

        public BcdDeviceMetadata Copy()
        {
            return (BcdDeviceMetadata)MemberwiseClone();
        }
    }
}
