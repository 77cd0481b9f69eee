using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    /// <summary>
    /// Where an archive is written to or read from.
    /// </summary>
    [DataContract(Name = "backupLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(LocalBackupLocation))]
    [KnownType(typeof(NetworkBackupLocation))]
    [KnownType(typeof(CloudBackupLocation))]
    [KnownType(typeof(AmazonCloudBackupLocation))]
    public abstract class BackupLocation : IEquatable<BackupLocation>
    {
        /// <summary>
        /// The folder of the archive; for a cloud location, the folder within the container.
        /// </summary>
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "recycleAction")]
        public SegmentRecycleAction RecycleAction { get; set; }

        public bool Equals(BackupLocation other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return GetType() == other.GetType() && string.Equals(Identity, other.Identity, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BackupLocation);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Identity ?? string.Empty);
        }

        public static bool operator ==(BackupLocation left, BackupLocation right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(BackupLocation left, BackupLocation right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return Identity;
        }

        /// <summary>
        /// What two locations of the same kind must share to be the same place.
        /// </summary>
        protected virtual string Identity => Path;
    }
}
