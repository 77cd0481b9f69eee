namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The file system as the jobs and validators use it, behind one interface so that they can be tested.
    /// </summary>
    public interface IIOFacade
    {
        IDirectoryWrapper Directory { get; }

        IFileWrapper File { get; }

        IPathWrapper Path { get; }

        IDriveInfoWrapper DriveInfo { get; }
    }
}
