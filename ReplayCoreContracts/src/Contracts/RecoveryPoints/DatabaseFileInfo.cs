namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// A file of a database (data or log file): its path as the protected machine sees it and the
    /// volume that holds it. Two infos are equal when both the path (ignoring case, as on Windows)
    /// and the volume are equal.
    /// </summary>
    public sealed class DatabaseFileInfo : IEquatable<DatabaseFileInfo>
    {
        public DatabaseFileInfo(string path, VolumeName pathVolume)
        {
            Path = path;
            PathVolume = pathVolume;
        }

        public string Path { get; private set; }

        public VolumeName PathVolume { get; private set; }

        /// <summary>
        /// The path as the user sees it (with a drive letter where the volume has one); not part of equality.
        /// </summary>
        public string DisplayPath { get; set; }

        public bool Equals(DatabaseFileInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase) && Equals(PathVolume, other.PathVolume);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DatabaseFileInfo);
        }

        public override int GetHashCode()
        {
            var pathHash = Path == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
            var volumeHash = ReferenceEquals(PathVolume, null) ? 0 : PathVolume.GetHashCode();
            return (pathHash * 397) ^ volumeHash;
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
