namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Tests on volume names that may be missing.
    /// </summary>
    public static class VolumeNameExtensions
    {
        /// <summary>
        /// Gets whether there is no volume name, or one with neither a GUID name nor a display name.
        /// </summary>
        public static bool IsNullOrEmpty(this VolumeName volumeName)
        {
            return volumeName == null || (string.IsNullOrEmpty(volumeName.GuidName) && string.IsNullOrEmpty(volumeName.DisplayName));
        }
    }
}
