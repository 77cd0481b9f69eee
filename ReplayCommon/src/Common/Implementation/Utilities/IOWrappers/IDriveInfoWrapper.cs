namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The drive operations, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IDriveInfoWrapper
    {
        /// <summary>
        /// Throws <see cref="System.IO.DriveNotFoundException"/> when the drive (root) of the path does not exist.
        /// </summary>
        void ValidateDriveExists(string path);
    }
}
