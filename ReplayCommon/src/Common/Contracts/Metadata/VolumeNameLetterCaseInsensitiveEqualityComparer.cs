using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Compares volume names by their GUID name (or, when a name has none, its display name) ignoring the case
    /// of letters, so "\\?\Volume{ABC..}\" and "\\?\volume{abc..}\" are the same volume.
    /// </summary>
    public class VolumeNameLetterCaseInsensitiveEqualityComparer : IEqualityComparer<VolumeName>
    {
        public bool Equals(VolumeName x, VolumeName y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return string.Equals(GetKey(x), GetKey(y), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(VolumeName obj)
        {
            string key = obj == null ? null : GetKey(obj);
            return key == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(key);
        }

        private static string GetKey(VolumeName volumeName)
        {
            return string.IsNullOrEmpty(volumeName.GuidName) ? volumeName.DisplayName : volumeName.GuidName;
        }
    }
}
