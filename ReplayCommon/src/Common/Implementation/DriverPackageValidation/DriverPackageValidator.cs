using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    public class DriverPackageValidator : IDriverPackageValidator
    {
        public void Validate(IInfDriverPackageDescription driverPackage, IEnumerable<PeFilePlatform> platforms)
        {
            var wanted = (platforms ?? Enumerable.Empty<PeFilePlatform>()).ToList();
            if (wanted.Count == 0)
            {
                throw new DriverPackageValidationException(string.Format(CultureInfo.InvariantCulture, "The driver package '{0}' supports no platform", driverPackage.InfFile));
            }

            foreach (var platform in wanted)
            {
                if (!driverPackage.SupportedDriverPlatforms.Contains(platform))
                {
                    throw new DriverPackageValidationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "The driver package '{0}' does not support the platform {1} (it supports: {2})",
                        driverPackage.InfFile,
                        platform,
                        string.Join(", ", driverPackage.SupportedDriverPlatforms)));
                }

                var missing = driverPackage.GetDriverFilesForPlatform(platform).Select(x => x.Path).Where(x => !File.Exists(x)).ToList();
                if (missing.Count != 0)
                {
                    throw new DriverPackageValidationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "The driver package '{0}' lacks files for the platform {1}: {2}",
                        driverPackage.InfFile,
                        platform,
                        string.Join(", ", missing)));
                }
            }
        }
    }
}
