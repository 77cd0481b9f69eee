/*
 * Keeps a repository optimization plan on disk as one XML file per volume image. The files sit
 * under the common application data folder in a subfolder named after the repository id. GetPlan
 * resumes from the saved files when any exist. Otherwise it builds a fresh plan from the
 * repository's recovery points and saves every entry. Progress updates rewrite the entry's file,
 * and ClearExistingPlanIfAny deletes the files so the next GetPlan starts over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Path = System.IO.Path;

// ReSharper disable once CheckNamespace
namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    public class OptimizationPlanBuilder : IOptimizationPlanBuilder
    {
        /// <summary>
        /// {0} is filled with the repository id, with invariant culture, to give each repository
        /// its own plan folder.
        /// </summary>
        private static readonly string _planLocation =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"AppRecovery\RepositoryOptimization\{0}");

        /// <summary>
        /// Used both to write and to read the plan files, so the saved files and the reads always
        /// share one format.
        /// </summary>
        private static readonly DataContractSerializer _serializer =
            new DataContractSerializer(typeof(VolumeImageIndexRebuildingProgressInfo));

        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        public OptimizationPlanBuilder(IRecoveryPointsProvider recoveryPointsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        public IList<VolumeImageIndexRebuildingProgressInfo> GetPlan(IDvmRepository repository)
        {
            IList<VolumeImageIndexRebuildingProgressInfo> result = new List<VolumeImageIndexRebuildingProgressInfo>();

            // A non-zero file count means a plan was saved earlier. Reading it back keeps each
            // entry's recorded progress instead of recreating it.
            if (GetVolumeImageCountInPlanForRepository(repository) != 0)
            {
                string location = GetPlanLocationForRepository(repository.Id);
                var directory = new DirectoryInfo(location);
                foreach (var file in directory.EnumerateFiles("*.xml"))
                {
                    using (var stream = file.OpenRead())
                    {
                        var volumeImageIndexRebuildingPorogressInfo = (VolumeImageIndexRebuildingProgressInfo) _serializer.ReadObject(stream);
                        result.Add(volumeImageIndexRebuildingPorogressInfo);
                    }
                }
                // Directory enumeration order is not defined, so the entries are sorted by
                // creation time to match the order a fresh plan uses.
                result = result.OrderBy(x => x.UtcCreatedTimestamp).ToList();
            }
            else
            {
                IEnumerable<IVolumeImage> volumeImages =
                    _recoveryPointsProvider.QueryRecoveryPoints(repository)
                        .Values.SelectMany(x => x.VolumeImages);

                var volumeImagesSorted = volumeImages.OrderBy(x => x.UtcCreatedTimestamp);

                foreach (IVolumeImage volumeImage in volumeImagesSorted)
                {
                    // A fresh entry carries only its total work, taken from the image size. It is
                    // written to disk at once, so an interrupted run can resume from it.
                    var info = new VolumeImageIndexRebuildingProgressInfo
                    {
                        RepositoryId = repository.Id,
                        TotalWork = (long) volumeImage.Size,
                        VolumeImageId = volumeImage.Id,
                        UtcCreatedTimestamp = volumeImage.UtcCreatedTimestamp
                    };
                    result.Add(info);
                    WriteProgressInfo(info);
                }
            }
            return result;
        }

        public void VolumeImageIndexRebuildingProgressInfoUpdated(VolumeImageIndexRebuildingProgressInfo progressInfo)
        {
            WriteProgressInfo(progressInfo);
        }

        /// <summary>
        /// Returns 0 when the plan folder does not exist.
        /// </summary>
        public uint GetVolumeImageCountInPlanForRepository(IDvmRepository repository)
        {
            uint result = 0;
            string location = GetPlanLocationForRepository(repository.Id);
            var directoryInfo = new DirectoryInfo(location);
            if (directoryInfo.Exists)
            {
                result = (uint) directoryInfo.EnumerateFiles("*.xml").Count();
            }
            return result;
        }

        /// <summary>
        /// Deletes only the XML entries and keeps the folder itself. An empty folder afterwards
        /// counts as no plan.
        /// </summary>
        public void ClearExistingPlanIfAny(IDvmRepository repository)
        {
            string location = GetPlanLocationForRepository(repository.Id);
            var directory = new DirectoryInfo(location);
            if (directory.Exists)
            {
                foreach (var file in directory.EnumerateFiles("*.xml"))
                {
                    file.Delete();
                }
            }
        }

        private static string GetPlanLocationForRepository(Guid repositoryId)
        {
            string result = string.Format(CultureInfo.InvariantCulture, _planLocation, repositoryId);
            return result;
        }

        private static string GetFileNameForProgressInfo(VolumeImageIndexRebuildingProgressInfo progressInfo)
        {
            // ':' cannot appear in a Windows file name, so it is replaced with '#'. For example,
            // an id "a:b" gives "a#b.xml".
            string result = string.Format(CultureInfo.InvariantCulture, "{0}.xml", progressInfo.VolumeImageId.Replace(':', '#'));
            return result;
        }

        /// <summary>
        /// Creates the plan folder when needed and replaces any existing file for the same volume
        /// image, so each image keeps exactly one entry.
        /// </summary>
        private static void WriteProgressInfo(VolumeImageIndexRebuildingProgressInfo progressInfo)
        {
            string folder = GetPlanLocationForRepository(progressInfo.RepositoryId);
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists)
            {
                dir.Create();
            }
            string path = Path.Combine(folder, GetFileNameForProgressInfo(progressInfo));
            var fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
            using (var stream = fileInfo.Create())
            {
                _serializer.WriteObject(stream, progressInfo);
            }
        }
    }
}
