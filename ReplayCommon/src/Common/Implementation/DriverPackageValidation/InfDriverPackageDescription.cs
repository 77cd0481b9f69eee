using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    /// <summary>
    /// A driver package as its .inf file describes it.
    /// </summary>
    public class InfDriverPackageDescription : IInfDriverPackageDescription
    {
        private readonly IDictionary<PeFilePlatform, List<DriverFileDescription>> _files;

        public InfDriverPackageDescription(string infFile, IDictionary<PeFilePlatform, List<DriverFileDescription>> files)
        {
            InfFile = infFile;
            _files = files;
            SupportedDriverPlatforms = files.Keys.ToList();
        }

        public string InfFile { get; private set; }

        public string DeviceClass { get; set; }

        public string DeviceName { get; set; }

        public string DeviceDate { get; set; }

        public string DeviceVersion { get; set; }

        public string DeviceManufacturer { get; set; }

        public List<PeFilePlatform> SupportedDriverPlatforms { get; private set; }

        public IEnumerable<DriverFileDescription> GetDriverFilesForPlatform(PeFilePlatform platform)
        {
            List<DriverFileDescription> files;
            return _files.TryGetValue(platform, out files) ? files : Enumerable.Empty<DriverFileDescription>();
        }
    }
}
