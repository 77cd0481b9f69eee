using System.Collections.Generic;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    public interface IDriverPackageValidator
    {
        /// <summary>
        /// Checks that the package supports each of the platforms and that its driver files for them are there.
        /// </summary>
        /// <exception cref="Replay.Common.Contracts.BootCdBuilder.Exceptions.DriverPackageValidationException">It does not.</exception>
        void Validate(IInfDriverPackageDescription driverPackage, IEnumerable<PeFilePlatform> platforms);
    }
}
