/*
 * Builds a FileSearchJob over recovery points made with Fake and invokes its non-public
 * CreateChildJobs by reflection, so the child jobs are created but never run. Each child request
 * passes through the BackgroundJobInstanceBuilder's CreateJob, which records it in _searches and
 * returns a real DirectVolumeFileSearchJob. The tests then check which volume images were picked,
 * in what order, and which locations each child searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.FileSearch;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.FileSearch.Jobs;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class FileSearchJobTests
    {
        /// <summary>
        /// A fixed UTC day from which both the recovery points' times and the date range are
        /// counted.
        /// </summary>
        private readonly DateTime _day = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly List<DirectVolumeFileSearchJobRequest> _searches = new List<DirectVolumeFileSearchJobRequest>();

        /// <summary>
        /// The image id is the given id plus "-c", and both timestamps are the day plus the offset.
        /// Each point therefore carries one NTFS C:\ image whose time decides whether it falls in
        /// range and where it sorts.
        /// </summary>
        private IRecoveryPoint RecoveryPoint(string id, int day)
        {
            var image = new Fake<IVolumeImage>()
                .Returns("get_Id", id + "-c")
                .Returns("get_VolumeDisplayName", @"C:\")
                .Returns("get_UtcCreatedTimestamp", _day.AddDays(day))
                .Returns("GetHashCode", day)
                .Returns("get_VolumeMetadata", new Volume { DisplayName = @"C:\", FileSystem = FileSystemType.Ntfs });
            // Equals holds only for the very same object, and GetHashCode returns the day offset,
            // so images compare by identity.
            image.On("Equals", args => ReferenceEquals(args[0], image.Object));
            return new Fake<IRecoveryPoint>()
                .Returns("get_UtcCreateTimestamp", _day.AddDays(day))
                .Returns("get_VolumeImages", new[] { image.Object }).Object;
        }

        private FileSearchJob CreateJob(params IRecoveryPoint[] recoveryPoints)
        {
            // Points are keyed "rp0", "rp1" and so on in argument order, then turned into the
            // recovery points dictionary the provider returns.
            var points = recoveryPoints.Select((x, i) => new KeyValuePair<string, IRecoveryPoint>("rp" + i, x))
                .ToDictionary(x => x.Key, x => x.Value).ToRecoveryPointsDictionary();
            // The range runs from the day to ten days after it, IsReverseOrder asks for newest
            // first, and the two locations nest, the second inside the first.
            var request = new FileSearchJobRequest
            {
                ServiceRequest = new FileSearchRequest
                {
                    FileMasks = new StringCollection(new[] { "*.docx" }),
                    Locations = new StringCollection(new[] { @"C:\Users\", @"C:\Users\Public\" }),
                    IsIncludingSubdirectories = true,
                    IsNonMountingNtfs = true,
                    IsReverseOrder = true,
                    FromDate = _day,
                    ToDate = _day.AddDays(10),
                },
            };

            return new FileSearchJob(request)
            {
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points).Object,
                FileSystemCompatibilityValidator = new Fake<IFileSystemCompatibilityValidator>().Returns("IsVolumeFileSystemCompatible", true).Object,
                MetadataCacheService = new Fake<Replay.Core.Contracts.Metadata.Cache.IMetadataCacheService>().Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
                EventGenerator = new Fake<IEventGenerator>().Object,
                BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
                {
                    var search = (DirectVolumeFileSearchJobRequest)args[0];
                    _searches.Add(search);
                    return new DirectVolumeFileSearchJob(search);
                }).Object,
            };
        }

        [Fact]
        public void RecoveryPointsInTheDateRangeAreSearchedNewestFirstFromTheVolumeRoot()
        {
            // Offsets 2, 20 and 5: the point at 20 lies past the ten-day range, and the other two
            // come back newest first, 5 before 2.
            var job = CreateJob(RecoveryPoint("old", 2), RecoveryPoint("outside", 20), RecoveryPoint("new", 5));

            typeof(FileSearchJob).GetMethod("CreateChildJobs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(job, null);

            Assert.Equal(new[] { "new-c", "old-c" }, job.UsedVolumeImagesIds);
            Assert.Equal(new[] { "new-c", "old-c" }, _searches.Select(x => x.VolumeImage.Id));
            // The drive part is stripped, leaving a path from the volume root; only Users\
            // remains, so the nested C:\Users\Public\ adds no entry of its own.
            Assert.Equal(new[] { @"Users\" }, _searches[0].Locations);
        }

        [Fact]
        public void AFolderBesideAVolumeMountedInAFolderIsSearchedOnTheVolumeThatHoldsIt()
        {
            // Two NTFS images in one point: the volume C: and a volume mounted in the folder
            // C:\Data.
            var images = new[] { "C:", @"C:\Data" }.Select(name =>
            {
                var image = new Fake<IVolumeImage>()
                    .Returns("get_Id", name)
                    .Returns("get_VolumeDisplayName", name)
                    .Returns("get_UtcCreatedTimestamp", _day)
                    .Returns("get_VolumeMetadata", new Volume { DisplayName = name, FileSystem = FileSystemType.Ntfs });
                image.On("Equals", args => ReferenceEquals(args[0], image.Object));
                return image.Object;
            }).ToArray();
            var job = CreateJob(new Fake<IRecoveryPoint>().Returns("get_UtcCreateTimestamp", _day).Returns("get_VolumeImages", images).Object);
            // C:\DataOld\ begins with the text C:\Data but does not lie inside that folder.
            job.Request.ServiceRequest.Locations = new StringCollection(new[] { @"C:\DataOld\" });

            typeof(FileSearchJob).GetMethod("CreateChildJobs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(job, null);

            var search = Assert.Single(_searches);
            // The location goes to C:, the volume that holds the folder, and is made relative to
            // that volume's root.
            Assert.Equal("C:", search.VolumeImage.Id);
            Assert.Equal(new[] { @"DataOld\" }, search.Locations);
        }
    }
}
