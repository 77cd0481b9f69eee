namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Tests on volume names that may be missing.
    /// </summary>
    public static class VolumeNameExtensions
    {
        /// <summary>
        /// The start of the GUID name under which a Windows system source (not a volume of its own)
        /// is backed up.
        /// </summary>
        public const string WindowsSystemGuidNamePrefix = "WindowsSystem";

        /// <summary>
        /// Gets the kind of source that a volume image of this volume name was taken from: a volume,
        /// unless the GUID name is that of a Windows system source.
        /// </summary>
        public static DataSourceType GetDataSourceType(this VolumeName volumeName)
        {
            if (volumeName != null && volumeName.GuidName != null
                && volumeName.GuidName.StartsWith(WindowsSystemGuidNamePrefix, global::System.StringComparison.OrdinalIgnoreCase))
            {
                return DataSourceType.WindowsSystem;
            }

            return DataSourceType.Volume;
        }

        /// <summary>
        /// Gets whether there is no volume name, or one with neither a GUID name nor a display name.
        /// </summary>
        public static bool IsNullOrEmpty(this VolumeName volumeName)
        {
            return volumeName == null || (string.IsNullOrEmpty(volumeName.GuidName) && string.IsNullOrEmpty(volumeName.DisplayName));
        }
    }
}
