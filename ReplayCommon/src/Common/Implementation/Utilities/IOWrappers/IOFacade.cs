/*
 * Bundles one real wrapper each for directories, files, paths and drives behind IIOFacade, as the
 * production counterpart of test doubles.
 */
namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public sealed class IOFacade : IIOFacade
    {
        public IOFacade()
        {
            // Each wrapper is created once here; the private setters mean it is never replaced
            // afterwards.
            Directory = new DirectoryWrapper();
            File = new FileWrapper();
            Path = new PathWrapper();
            DriveInfo = new DriveInfoWrapper();
        }

        public IDirectoryWrapper Directory { get; private set; }

        public IFileWrapper File { get; private set; }

        public IPathWrapper Path { get; private set; }

        public IDriveInfoWrapper DriveInfo { get; private set; }
    }
}
