/*
 * Maps each volume image to a directory name derived from its display name. Characters invalid in
 * file names and spaces become underscores, and a numbered suffix is added when two images would
 * otherwise share a name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Mounts
{
    ///<summary>
    /// This class is responsible for creating a suitable directory name to mount in case of a directory mount
    ///</summary>
    public static class VolumeToDirectoryMapper
    {
        ///<returns>Returns a VolumeId->DirectoryName mapping for image being mounted</returns>
        public static Dictionary<IVolumeImage, string> GetSubdirectoriesForVolumeImagesToMount(IEnumerable<IVolumeImage> volumeImagesToMount)
        {
            var volumeImageIdToDirectoryMap = new Dictionary<IVolumeImage, string>(volumeImagesToMount.Count());

            foreach (var volumeImage in volumeImagesToMount)
            {
                var candidateDirectoryName = Path.GetInvalidFileNameChars()
                    .Aggregate(volumeImage.VolumeDisplayName, (current, invalidChar) => current.Replace(invalidChar, '_'))
                    .Replace(' ', '_');

                var additionalIndex = 0;
                var baseName = candidateDirectoryName;
                // Names already assigned are searched linearly. The first clash appends "(0)", so
                // three images all called "Data" get "Data", "Data(0)" and "Data(1)".
                while (volumeImageIdToDirectoryMap.Values.Contains(candidateDirectoryName))
                {
                    candidateDirectoryName = baseName + string.Format(CultureInfo.InvariantCulture, "({0})", additionalIndex);
                    additionalIndex++;
                }

                // Dictionary.Add throws if the same volume image appears twice in the input.
                volumeImageIdToDirectoryMap.Add(volumeImage, candidateDirectoryName);
            }

            return volumeImageIdToDirectoryMap;
        }
    }
}
