/*
 * Serializable record of one driver package for the boot CD builder: the path of its .inf file,
 * the device's class, name and manufacturer, its date and version, and the platforms its drivers
 * target.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// A driver package (.inf) to inject into a boot CD, as read from its description file.
    /// </summary>
    [DataContract(Name = "deviceDriverDescription", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeviceDriverDescription
    {
        [DataMember(Name = "infPath")]
        public string InfPath { get; set; }

        [DataMember(Name = "deviceClass")]
        public string DeviceClass { get; set; }

        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        /// <summary>
        /// Date and version are kept as text, not parsed, so no format is enforced.
        /// </summary>
        [DataMember(Name = "deviceDate")]
        public string DeviceDate { get; set; }

        [DataMember(Name = "deviceVersion")]
        public string DeviceVersion { get; set; }

        [DataMember(Name = "deviceManufacturer")]
        public string DeviceManufacturer { get; set; }

        /// <summary>
        /// No constructor sets this list, so it stays null until a caller or the serializer fills
        /// it.
        /// </summary>
        [DataMember(Name = "driverPlatforms")]
        public List<PeFilePlatform> DriverPlatforms { get; set; }
    }
}
