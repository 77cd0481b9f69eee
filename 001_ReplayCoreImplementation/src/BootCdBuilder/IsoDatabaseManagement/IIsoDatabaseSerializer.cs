/*
 * Declares writing an ISO database and reading one back, with no path argument.
 */
namespace Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement
{
    public interface IIsoDatabaseSerializer
    {
        void WriteIsoDatabase(IsoDatabase isoDatabase);

        IsoDatabase ReadIsoDatabase();
    }
}
