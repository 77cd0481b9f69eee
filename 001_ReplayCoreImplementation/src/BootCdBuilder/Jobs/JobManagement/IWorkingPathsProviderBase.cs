/*
 * Declares the working paths a boot CD build uses: a registry tool, unpacked sources and drivers,
 * offline registry data files, a network settings file, ISO sources and a temp directory.
 */
namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public interface IWorkingPathsProviderBase
    {
        string RegToolPath { get; }

        string UnpackedObnoriaDirectory { get; }

        string NetworkSettingsRegFilePath { get; }

        string OfflineRegistryDataFileSoftware { get; }

        string OfflineRegistryDataFileSystem { get; }

        string IsoSourcesDirectory { get; }

        string UnpackedDriversDirectory { get; }

        string TempDirectory { get; }
    }
}
