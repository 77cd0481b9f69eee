/*
 * Builds images with DvmVolumeImageBuildingTests.BuildImage, refreshes the recovery points cache
 * through a maintenance job, and runs a search through IFileSearchService, waiting on the job it
 * starts. A search either goes through the mount of each image or, for NTFS, reads the volume
 * directly. NtfsVolume lays out a minimal NTFS volume with named files in the root directory, and
 * Record writes each file record in it. The restore test follows a direct search's results into
 * StartRestoreFiles and checks how that job fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.FileSearch;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Searches for files in recovery points built through the started Core into a DVM repository.
    /// </summary>
    public class FileSearchServiceTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void ASearchThroughAMountGoesOnPastTheMountOfEachImage()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // Timestamped a minute ago, inside the window of a day either side of now that
                // Search asks for.
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddMinutes(-1));

                var job = Search(repository, false);

                // The stand-ins refuse the mount itself; the search goes on past it.
                Assert.Equal(JobStatus.Succeeded, job.Status);
                // The search through the mount succeeds and still reports the image among the
                // volume images it used.
                Assert.Equal(new[] { image.Id }, ((Replay.Core.Implementation.BackgroundJobs.IVolumeImagesUser)job).UsedVolumeImagesIds);
            });
        }

        [Fact]
        public void ADirectSearchFindsTheFilesOfAnNtfsImage()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The image holds the 64 KB volume from NtfsVolume, written as eight 8 KB blocks.
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddMinutes(-1), NtfsVolume("report.docx", "notes.txt"));

                var job = Search(repository, true);

                Assert.Equal(JobStatus.Succeeded, job.Status);
                var found = Container.Current.Resolve<IFileSearchService>().GetSearchResults(job.Id, 0);
                // Both names come back from GetSearchResults with 0 as its second argument; they
                // are compared in sorted order because the search's own order is not asserted.
                Assert.Equal(new[] { "notes.txt", "report.docx" }, found.Select(x => x.FileName).OrderBy(x => x));
            });
        }

        [Fact]
        public void TheFilesADirectSearchFoundAreRestoredUpToTheMountOfTheirImage()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddMinutes(-1), NtfsVolume("report.docx"));
                var search = Search(repository, true);
                var service = Container.Current.Resolve<IFileSearchService>();
                // The target is a new folder under the temp path, named by a fresh GUID.
                var request = new FileRestoreRequest { SearchId = search.Id, TargetPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
                // The restore asks for every file id that the search returned.
                request.FileIds.AddRange(service.GetSearchResults(search.Id, 0).Select(x => x.Id));

                service.StartRestoreFiles(request);
                var job = Container.Current.Resolve<IBackgroundJobsProvider>().FindById(request.RestoreId);
                // Waiting on the failed job throws AggregateException.
                Assert.Throws<AggregateException>(() => ((IProlongedAction)job).Wait());

                // The virtual disk driver's stand-in refuses the mount of the image.
                Assert.Equal(JobStatus.Failed, job.Status);
                var error = job.FailureReasonException;
                // The failure can arrive wrapped, so walking InnerException to its end reaches the
                // root cause.
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                Assert.IsType<NotSupportedException>(error);
                // The failure comes before any file is restored.
                Assert.Equal(0u, service.GetRestoredFilesCount(request.RestoreId));
            });
        }

        /// <summary>
        /// An NTFS volume of 64 KB in clusters of 4 KB: its master file table of 32 records of 1 KB lies at cluster 3 (not on
        /// a block of 8 KB); the files are records 16 on, in the root directory.
        /// </summary>
        private static byte[] NtfsVolume(params string[] names)
        {
            // Byte offset of the master file table: cluster 3 of 4 KB is 12288.
            const int mft = 3 * 4096;
            var volume = new byte[64 * 1024];
            Encoding.ASCII.GetBytes("NTFS").CopyTo(volume, 3);
            // Boot sector fields: 512 bytes per sector and 8 sectors per cluster give 4 KB
            // clusters, and the 8-byte value at 0x30 puts the table at cluster 3.
            BitConverter.GetBytes((ushort)512).CopyTo(volume, 0x0B);
            volume[0x0D] = 8;
            BitConverter.GetBytes(3L).CopyTo(volume, 0x30);
            volume[0x40] = 0xF6;

            // The table's own record: an unnamed non-resident $DATA of one run of 8 clusters at cluster 3.
            var attribute = Record(volume, mft, 0x80, 0x48);
            // Byte 8 set to 1 marks the attribute non-resident, and the run list starts 0x40 into
            // the attribute, where the three bytes below are written.
            volume[attribute + 0x08] = 1;
            volume[attribute + 0x20] = 0x40;
            new byte[] { 0x11, 8, 3 }.CopyTo(volume, attribute + 0x40);

            for (var i = 0; i < names.Length; i++)
            {
                var name = Encoding.Unicode.GetBytes(names[i]);
                // Each file takes record 16 + i, at 12288 + (16 + i) × 1024, which is 28672 for
                // the first. Its attribute length is the 0x18 header, 0x42 fixed bytes and the
                // UTF-16 name, rounded up to 8: "report.docx" gives 24 + 66 + 22 = 112.
                attribute = Record(volume, mft + ((16 + i) * 1024), 0x30, (0x18 + 0x42 + name.Length + 7) & ~7);
                // The resident value starts 0x18 bytes into the attribute, right after its header;
                // the fields below are offsets from there.
                volume[attribute + 0x14] = 0x18;
                // Parent reference 5, the root directory's record in NTFS, places each file in the
                // root.
                BitConverter.GetBytes(5L).CopyTo(volume, attribute + 0x18);
                // The name's length in UTF-16 characters, then the namespace byte, then the name
                // itself.
                volume[attribute + 0x18 + 0x40] = (byte)names[i].Length;
                volume[attribute + 0x18 + 0x41] = 1;
                name.CopyTo(volume, attribute + 0x18 + 0x42);
            }

            return volume;
        }

        /// <summary>
        /// Writes an in-use record with one attribute of the type and length given; returns the attribute's offset.
        /// </summary>
        private static int Record(byte[] volume, int offset, uint type, int length)
        {
            // The bytes at 0x04 and 0x06 give the update sequence array's offset and entry count;
            // 0x14 says the first attribute begins 0x38 past the record start, and flag 1 at 0x16
            // marks the record in use.
            Encoding.ASCII.GetBytes("FILE").CopyTo(volume, offset);
            volume[offset + 0x04] = 0x30;
            volume[offset + 0x06] = 3;
            volume[offset + 0x14] = 0x38;
            volume[offset + 0x16] = 1;
            BitConverter.GetBytes(type).CopyTo(volume, offset + 0x38);
            BitConverter.GetBytes(length).CopyTo(volume, offset + 0x38 + 4);
            // The end marker follows the single attribute, so a reader stops after it; length must
            // keep both inside the 1 KB record.
            BitConverter.GetBytes(uint.MaxValue).CopyTo(volume, offset + 0x38 + length);
            return offset + 0x38;
        }

        private IBackgroundJob Search(IRepository repository, bool isNonMountingNtfs)
        {
            // The maintenance job refreshes the recovery points cache before the search queries
            // it.
            DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
            var request = new FileSearchRequest
            {
                AgentId = _agentId,
                FileMasks = new StringCollection(new[] { "*" }),
                IsIncludingSubdirectories = true,
                FromDate = DateTime.UtcNow.AddDays(-1),
                ToDate = DateTime.UtcNow.AddDays(1),
                IsNonMountingNtfs = isNonMountingNtfs
            };
            Container.Current.Resolve<IFileSearchService>().StartSearch(request);
            // StartSearch leaves the job's id in request.SearchId, which is used to find the job
            // to wait on.
            var job = Container.Current.Resolve<IBackgroundJobsProvider>().FindById(request.SearchId);
            ((IProlongedAction)job).Wait();
            return job;
        }
    }
}
