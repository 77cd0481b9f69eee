namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    public interface IRawInfFileFactory
    {
        /// <summary>
        /// Reads the .inf file at <paramref name="infFilePath"/>.
        /// </summary>
        /// <exception cref="InfParsingException">The text is not that of an .inf file.</exception>
        IRawInfFile Create(string infFilePath);
    }
}
