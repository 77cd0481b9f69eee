/*
 * Builds a map between volumes' GUID names and their Win32 roots from one WMI query against the
 * guest, then answers path lookups against that map. Build clears and refills both dictionaries,
 * so it must run before the lookups, and each new call replaces the earlier map. Only Win32_Volume
 * rows whose DeviceID matches a metadata volume's GUID name are kept. FindRoot picks the longest
 * root a path lies under; FindVolumeName turns that root into the volume's name, and
 * ReplacePathRoot into a path that starts with the GUID name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Core.Implementation.ApplicationSupport
{
    /// <summary>
    /// Maps the volumes of a guest machine to the paths Win32 gives them there, as the guest's
    /// Win32_Volume objects tell: drive letters ("C:\"), mounted folders, and cluster shared volumes,
    /// which are shown without their drive ("\ClusterStorage\Volume1").
    /// </summary>
    public class Win32VolumeMap : IWin32VolumeMap
    {
        private const string ClusterStorageFolder = @"\ClusterStorage\";

        /// <summary>
        /// Maps each root to its volume; a root seen twice keeps the last row.
        /// </summary>
        private readonly Dictionary<string, VolumeName> _volumesByRoot = new Dictionary<string, VolumeName>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One volume can have several roots, such as a drive letter and a mounted folder.
        /// </summary>
        private readonly Dictionary<string, List<string>> _rootsByGuidName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public void Build(IWmiWrapper defaultWmiWrapper, AgentMetadata metadata)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            if (defaultWmiWrapper == null)
            {
                throw new ArgumentNullException("defaultWmiWrapper");
            }

            _volumesByRoot.Clear();
            _rootsByGuidName.Clear();

            // Metadata volumes without a GUID name are dropped, and for a repeated GUID name the
            // first volume is kept. A null Volumes collection gives an empty map.
            var knownVolumes = (metadata.Volumes ?? new VolumesCollection())
                .Where(x => x.Name != null && !string.IsNullOrEmpty(x.Name.GuidName))
                .GroupBy(x => x.Name.GuidName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var win32Volume in defaultWmiWrapper.ExecuteQuery("SELECT DeviceID, Name FROM Win32_Volume"))
            {
                var deviceId = win32Volume["DeviceID"] as string;
                var name = win32Volume["Name"] as string;
                Volume volume;
                if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(name) || !knownVolumes.TryGetValue(deviceId, out volume))
                {
                    continue;
                }

                var root = ToWin32Root(name);
                _volumesByRoot[root] = new VolumeName(volume.Name.GuidName, volume.Name.DisplayName);

                List<string> roots;
                if (!_rootsByGuidName.TryGetValue(volume.Name.GuidName, out roots))
                {
                    roots = new List<string>();
                    _rootsByGuidName.Add(volume.Name.GuidName, roots);
                }

                roots.Add(root);
            }
        }

        public IEnumerable<string> FindWin32VolumeDisplayNames(Volume volumeMetadata)
        {
            List<string> roots;
            if (volumeMetadata == null || volumeMetadata.Name == null || volumeMetadata.Name.GuidName == null
                || !_rootsByGuidName.TryGetValue(volumeMetadata.Name.GuidName, out roots))
            {
                return Enumerable.Empty<string>();
            }

            // Returns a copy, so callers cannot change the stored list.
            return roots.ToList();
        }

        public VolumeName FindVolumeName(string path)
        {
            var root = FindRoot(path);
            // The root comes from the dictionary's own keys, so the indexer finds it.
            return root == null ? null : _volumesByRoot[root];
        }

        public string ReplacePathRoot(string path)
        {
            var root = FindRoot(path);
            if (root == null)
            {
                return path;
            }

            var guidName = _volumesByRoot[root].GuidName;
            var rest = path.Substring(root.Length).TrimStart('\\');
            // Example: with root C:\ and a GUID name ending in a backslash, C:\Data\db.mdf becomes
            // that GUID name followed by Data\db.mdf. A GUID name without the trailing backslash
            // gets one inserted.
            return guidName.EndsWith(@"\", StringComparison.Ordinal) ? guidName + rest : guidName + @"\" + rest;
        }

        /// <summary>
        /// The longest known root that the path lies under, or null.
        /// </summary>
        private string FindRoot(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // C:\Mount\x lies under both C:\ and C:\Mount, and the longer root, C:\Mount, is
            // chosen. When no root matches, the result is null.
            return _volumesByRoot.Keys
                .Where(root => IsUnder(path, root))
                .OrderByDescending(root => root.Length)
                .FirstOrDefault();
        }

        private static bool IsUnder(string path, string root)
        {
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The path must end at the root or go on with a backslash, so root C:\Mount does not
            // match C:\Mounted\x. A root ending in a backslash, such as C:\, matches any path it
            // prefixes.
            return path.Length == root.Length || root.EndsWith(@"\", StringComparison.Ordinal) || path[root.Length] == '\\';
        }

        /// <summary>
        /// "C:\" stays as it is; "C:\ClusterStorage\Volume1\" becomes "\ClusterStorage\Volume1"; other mounted
        /// folders lose their trailing backslash.
        /// </summary>
        private static string ToWin32Root(string name)
        {
            var clusterStorageIndex = name.IndexOf(ClusterStorageFolder, StringComparison.OrdinalIgnoreCase);
            if (clusterStorageIndex >= 0)
            {
                name = name.Substring(clusterStorageIndex);
            }

            // The length test keeps a drive root such as C:\ (three characters) with its
            // backslash. For longer names, TrimEnd removes every trailing backslash.
            if (name.Length > 3 && name.EndsWith(@"\", StringComparison.Ordinal))
            {
                name = name.TrimEnd('\\');
            }

            return name;
        }
    }
}
