using Replay.Common.Implementation.Utilities.IOWrappers;

namespace Replay.Core.Implementation
{
    /// <summary>
    /// The file system as the Core's jobs and validators use it, behind one interface so that they can be tested.
    /// </summary>
    public interface IIOFacade
    {
        IDirectoryWrapper Directory { get; }

        IFileWrapper File { get; }

        IPathWrapper Path { get; }

        IDriveInfoWrapper DriveInfo { get; }
    }
}
