using System.Collections.Generic;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// A driver package as its .inf file describes it: the device, and the driver files for each
    /// platform it supports.
    /// </summary>
    public interface IInfDriverPackageDescription
    {
        string InfFile { get; }

        string DeviceClass { get; }

        string DeviceName { get; }

        string DeviceDate { get; }

        string DeviceVersion { get; }

        string DeviceManufacturer { get; }

        List<PeFilePlatform> SupportedDriverPlatforms { get; }

        IEnumerable<DriverFileDescription> GetDriverFilesForPlatform(PeFilePlatform platform);
    }
}
