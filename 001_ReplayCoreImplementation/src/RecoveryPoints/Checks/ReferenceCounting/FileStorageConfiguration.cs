namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    /// <summary>
    /// The file that keeps the reference counts of the records of one file of a repository.
    /// </summary>
    public class FileStorageConfiguration
    {
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the device id of the file of the repository the counts are of.
        /// </summary>
        public int RepositoryFileDeviceId { get; set; }
    }
}
