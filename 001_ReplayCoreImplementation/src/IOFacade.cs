using Replay.Common.Implementation.Utilities.IOWrappers;

namespace Replay.Core.Implementation
{
    public sealed class IOFacade : IIOFacade
    {
        public IOFacade()
        {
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
