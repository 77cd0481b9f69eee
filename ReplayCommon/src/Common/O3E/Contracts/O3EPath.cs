/*
 * Builds and splits O3E paths, which use '/' as the separator; '\' is also accepted when
 * splitting. Combine breaks every part into segments, drops empty ones and rejoins them with '/'.
 * The result keeps a leading '/' only when the first part began with one. The Build methods nest
 * on each other: the cores root under the device root, the repository folder under that, then the
 * agent, volume and epoch folders, while blanks live in a separate tree under the same root.
 * RootOf supplies '/' when no device root is available, so every built path is rooted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Contracts
{
    public static class O3EPath
    {
        // Layout of a repository on a device:
        //   <root>/<CoresFolder>/<repository id>/<agent id>/<volume id>/<epoch>   snapshot directories
        //   <root>/<CoresFolder>/<repository id>/<agent id>.info|.metadata      agent files
        //   <root>/<BlanksFolder>/<repository id>/<agent id>/<volume id>_<epoch>  snapshot blanks (clones)
        public const char Separator = '/';

        public const string CoresFolder = "Cores";

        public const string BlanksFolder = "Blanks";

        public const string RolledUpFolder = "RolledUp";

        public const string OnlineMarkerSuffix = ".online";

        public const string UnfinishedSuffix = ".unfinished";

        /// <summary>
        /// For example, Combine("/root", "a\b", "", "c/") yields "/root/a/b/c": the backslash
        /// becomes '/', the empty part is skipped and the trailing separator disappears.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            var segments = new List<string>();
            // A null parts array is treated as empty and yields an empty string.
            foreach (var part in parts ?? new string[0])
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                segments.AddRange(Split(part));
            }

            var combined = string.Join(Separator.ToString(), segments);
            // Only the first part decides whether the result is rooted. A leading '/' on a later
            // part is dropped, and a leading '\' on the first part does not count. A first part of
            // "/" alone gives "/".
            return parts != null && parts.Length > 0 && parts[0] != null && parts[0].StartsWith(Separator.ToString(), StringComparison.Ordinal)
                ? Separator + combined
                : combined;
        }

        public static string[] Split(string path)
        {
            // RemoveEmptyEntries collapses doubled separators and drops leading and trailing ones,
            // so "//a\b/" gives ["a", "b"] and null gives an empty array.
            return (path ?? string.Empty).Split(new[] { Separator, '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string GetParent(string path)
        {
            // Trailing separators are trimmed first, so "a/b/" is treated like "a/b" and its
            // parent is "a".
            var trimmed = (path ?? string.Empty).TrimEnd(Separator, '\\');
            var index = trimmed.LastIndexOfAny(new[] { Separator, '\\' });
            // There are three outcomes. With no separator (index -1), "file" gives an empty
            // string. With a separator only at position 0, "/file" or "\file" gives "/". Otherwise
            // the text before the last separator is returned, so "/a/b" gives "/a" and "a//b"
            // gives "a/". A bare "/" trims to nothing and gives an empty string.
            return index <= 0 ? (index == 0 ? Separator.ToString() : string.Empty) : trimmed.Substring(0, index);
        }

        public static string GetNameFromFullPath(string path)
        {
            var segments = Split(path);
            // Works on segments, so trailing separators are ignored: "a/b/" gives "b". Null, empty
            // or separator-only paths give an empty string.
            return segments.Length == 0 ? string.Empty : segments[segments.Length - 1];
        }

        public static string BuildCoresRootDirectoryPath(IO3EDevice device)
        {
            return Combine(RootOf(device), CoresFolder);
        }

        public static string BuildSnapshotsDirectoryPath(IO3EDevice device, O3ERepositoryId repositoryId)
        {
            return Combine(BuildCoresRootDirectoryPath(device), repositoryId.ToString());
        }

        public static string BuildRepositoryOnlineMarkerPath(IO3EDevice device, O3ERepositoryId repositoryId)
        {
            // The marker sits beside the repository folder, not inside it: <cores
            // root>/<repository id>.online.
            return Combine(BuildCoresRootDirectoryPath(device), repositoryId + OnlineMarkerSuffix);
        }

        public static string BuildAgentInfoFilePath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId)
        {
            return Combine(BuildSnapshotsDirectoryPath(device, repositoryId), agentId + ".info");
        }

        public static string BuildAgentMetadataFilePath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId)
        {
            return Combine(BuildSnapshotsDirectoryPath(device, repositoryId), agentId + ".metadata");
        }

        public static string BuildVolumeSnapshotDirectoryPath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId, Guid volumeDriverId, uint epoch)
        {
            // The epoch is formatted with the invariant culture so the folder name is plain digits
            // on any machine; epoch 42 gives .../<agent id>/<volume id>/42.
            return Combine(BuildSnapshotsDirectoryPath(device, repositoryId), agentId.ToString(), volumeDriverId.ToString(), epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static string BuildSnapshotFilesLocationDirectoryPath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId, Guid volumeDriverId, uint epoch)
        {
            // Returns exactly the volume snapshot directory, so a snapshot's files sit directly in
            // its epoch folder.
            return BuildVolumeSnapshotDirectoryPath(device, repositoryId, agentId, volumeDriverId, epoch);
        }

        public static string BuildRolledUpSnapshotFilesDirectoryPath(string snapshotDirectoryPath)
        {
            // Rolled-up files go in a RolledUp subfolder of the given snapshot directory.
            return Combine(snapshotDirectoryPath, RolledUpFolder);
        }

        public static string BuildSnapshotBlanksDirectoryPath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId)
        {
            // Blanks sit under the device root beside the cores tree, not inside it, and they are
            // grouped by repository and then agent.
            return Combine(RootOf(device), BlanksFolder, repositoryId.ToString(), agentId.ToString());
        }

        public static string BuildSnapshotBlankFilePath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId, Guid volumeDriverId, uint epoch)
        {
            // The file name joins the volume id and epoch with an underscore under the invariant
            // culture, giving for example <volume id>_7.
            return Combine(BuildSnapshotBlanksDirectoryPath(device, repositoryId, agentId), string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}_{1}", volumeDriverId, epoch));
        }

        public static string BuildUnfinishedSnapshotBlankFilePath(IO3EDevice device, O3ERepositoryId repositoryId, Guid agentId, Guid volumeDriverId, uint epoch)
        {
            // Appends .unfinished to the whole blank path, so <volume id>_7.unfinished differs
            // from the finished blank's name only by that suffix.
            return BuildSnapshotBlankFilePath(device, repositoryId, agentId, volumeDriverId, epoch) + UnfinishedSuffix;
        }

        private static string RootOf(IO3EDevice device)
        {
            // A null device or a null root directory falls back to "/", so built paths start from
            // the top level.
            return device == null || device.RootDirectory == null ? Separator.ToString() : device.RootDirectory.FullPath;
        }
    }
}
