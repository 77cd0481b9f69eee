using Replay.Common.Contracts.BootCdBuilder;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    public interface IDriverPackageDescriptionBuilder
    {
        /// <summary>
        /// Reads the device, its platforms and the driver files of each platform from the .inf file's sections.
        /// </summary>
        /// <exception cref="InfAnalysis.BrokenInfStructureException">A section the package needs is missing.</exception>
        IInfDriverPackageDescription BuildDriverPackageDescription();
    }
}
