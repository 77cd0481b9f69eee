namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Runtime.Serialization;

    /// <summary>
    /// The name of a volume: its GUID path name and the name shown to the user.
    /// </summary>
    [DataContract]
    public class VolumeName : IEquatable<VolumeName>
    {
        public VolumeName()
        {
        }

        public VolumeName(string guidName)
            : this(guidName, guidName)
        {
        }

        public VolumeName(string guidName, string displayName)
        {
            GuidName = guidName;
            DisplayName = displayName;
        }

        [DataMember(Order = 1)]
        public string GuidName { get; set; }

        [DataMember(Order = 2)]
        public string DisplayName { get; set; }

        /// <summary>
        /// The files that hold the volume when it lives in files (the virtual disks of a Hyper-V machine); null otherwise.
        /// </summary>
        [DataMember(Order = 3)]
        public Replay.Common.Contracts.Virtualization.HyperV.VolumeFilesCollection VolumeFiles { get; set; }

        public static bool operator ==(VolumeName left, VolumeName right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(VolumeName left, VolumeName right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Volume names are the same when their GUID names are, ignoring case.
        /// </summary>
        public bool Equals(VolumeName other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return string.Equals(GuidName, other.GuidName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VolumeName);
        }

        public override int GetHashCode()
        {
            return GuidName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(GuidName);
        }

        /// <summary>
        /// Gets the GUID name escaped for use as one segment of a URL path.
        /// </summary>
        public string UrlEncode()
        {
            return global::System.Uri.EscapeDataString(GuidName ?? string.Empty);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? GuidName : DisplayName;
        }
    }
}
