namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    using System.Collections.Generic;

    /// <summary>
    /// Where and how the reference counts of the records of a repository are kept during a check.
    /// </summary>
    public class ReferenceStorageConfiguration
    {
        public ReferenceStorageConfiguration()
        {
            FileStorageConfigurations = new List<FileStorageConfiguration>();
        }

        /// <summary>
        /// Gets a new configuration with the counts kept beside the metadata of the repository, in memory-mapped files.
        /// </summary>
        public static ReferenceStorageConfiguration Default
        {
            get
            {
                return new ReferenceStorageConfiguration
                {
                    LocationMode = LocationMode.Local,
                    FileAccessMode = FileStorageAccessMode.MemoryMappedFile
                };
            }
        }

        public LocationMode LocationMode { get; set; }

        /// <summary>
        /// Gets or sets the folder of the files when <see cref="LocationMode"/> is <see cref="ReferenceCounting.LocationMode.Path"/>.
        /// </summary>
        public string FileStoragesPath { get; set; }

        public FileStorageAccessMode FileAccessMode { get; set; }

        public List<FileStorageConfiguration> FileStorageConfigurations { get; set; }
    }
}
