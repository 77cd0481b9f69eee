namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    public class RawInfFileFactory : IRawInfFileFactory
    {
        public IRawInfFile Create(string infFilePath)
        {
            return RawInfFile.Read(infFilePath);
        }
    }
}
