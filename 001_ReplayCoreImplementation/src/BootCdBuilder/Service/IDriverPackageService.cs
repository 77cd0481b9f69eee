/*
 * Declares driver package handling: describing the drivers in packed packages with a
 * caller-supplied collection for per-package validation results, describing one INF package, and
 * validating a driver INF against a PE platform.
 */
using System.Collections.Generic;

using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Core.Implementation.BootCdBuilder.Service
{
    public interface IDriverPackageService
    {
        DriverDescriptionCollection GetDriverInfDescriptions(
            IEnumerable<string> packedDriverPackages,
            ICollection<DriverPackageValidationResult> packagesValidationResults);

        IInfDriverPackageDescription GetInfDriverPackageDescription(string infFilePath);

        void ValidateDriverForPlatform(string infFilePath, PeFilePlatform driverPlatform);
    }
}
