namespace Replay.Common.Contracts.Mounts
{
    using System;
    using System.IO;

    /// <summary>
    /// Where the Core mounts volume images for its own use.
    /// </summary>
    public static class LdmConstants
    {
        /// <summary>
        /// The folder under which a file search mounts each volume image it searches (one
        /// sub-folder per mount).
        /// </summary>
        public static readonly string FileSearchRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Replay", "FileSearch");
    }
}
