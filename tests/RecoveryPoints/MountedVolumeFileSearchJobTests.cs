/*
 * Searches a temporary folder tree as a mounted volume and checks which files the job reports. The
 * constructor builds Data/a.txt, Data/b.log, Data/Old/c.TXT and root.txt. Every test searches the
 * location Data with the mask *.txt, with or without subfolders, and the match callback collects
 * each reported file into _found. SearchJob subclasses the job so that its protected
 * JobActionInternal can be called directly, after its constructor has set Win32 and the rate
 * calculator factory and called Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.Implementation.Win32Api;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.FileSearch.Jobs;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class MountedVolumeFileSearchJobTests : IDisposable
    {
        private readonly string _mountPath = Path.Combine(Path.GetTempPath(), "p5-search-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the match callback in CreateJob; a new test instance starts with it empty.
        /// </summary>
        private readonly List<FoundFileInfoInternal> _found = new List<FoundFileInfoInternal>();

        public MountedVolumeFileSearchJobTests()
        {
            Directory.CreateDirectory(Path.Combine(_mountPath, "Data", "Old"));
            File.WriteAllText(Path.Combine(_mountPath, "Data", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(_mountPath, "Data", "b.log"), "x");
            // The upper-case extension checks that the *.txt mask matches without regard to case.
            File.WriteAllText(Path.Combine(_mountPath, "Data", "Old", "c.TXT"), "x");
            // This file lies outside the searched Data location, so it must never be reported.
            File.WriteAllText(Path.Combine(_mountPath, "root.txt"), "x");
        }

        public void Dispose()
        {
            Directory.Delete(_mountPath, true);
        }

        /// <summary>
        /// Runs the job's own work directly, as its background task would.
        /// </summary>
        private sealed class SearchJob : MountedVolumeFileSearchJob
        {
            public SearchJob(MountedVolumeFileSearchJobRequest request)
                : base(request)
            {
                // The real Win32 wrapper is used, so the search walks the files on disk.
                Win32 = new Win32();
                RateCalculatorFactory = new RateCalculatorFactory();
                Initialize();
            }

            public void Run()
            {
                JobActionInternal();
            }
        }

        private SearchJob CreateJob(string mountPath, bool subdirectories)
        {
            var image = new Fake<IVolumeImage>().Returns("get_Id", "image-1").Returns("get_VolumeDisplayName", "D:").Object;
            return new SearchJob(new MountedVolumeFileSearchJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                VolumeMountPath = mountPath,
                VolumeImage = image,
                Locations = new StringCollection { "Data" },
                FileMasks = new StringCollection { "*.txt" },
                IsIncludingSubdirectories = subdirectories,
                FileMatchCallback = file => { _found.Add(file); return true; },
            });
        }

        [Fact]
        public void FilesMatchingTheMasksAreFoundUnderTheLocations()
        {
            CreateJob(_mountPath, true).Run();

            // Separators are normalized and names sorted ordinally, so the check holds whatever
            // order or separator the job reports.
            var names = _found.Select(x => x.FileName.Replace('\\', '/')).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Names are relative to the mount path. b.log fails the mask, and root.txt lies
            // outside Data.
            Assert.Equal(new[] { "Data/Old/c.TXT", "Data/a.txt" }, names);
            Assert.All(_found, x => Assert.Equal("image-1", x.VolumeImageId));
            // Length is the size in bytes, and "abc" written as text is 3 bytes.
            Assert.Equal(3L, _found.Single(x => x.FileName.EndsWith("a.txt", StringComparison.Ordinal)).Length);
        }

        [Fact]
        public void SubdirectoriesAreLeftOutWhenNotAskedFor()
        {
            CreateJob(_mountPath, false).Run();

            // Without subfolders only Data/a.txt matches, because c.TXT sits under Old.
            Assert.Single(_found);
        }

        [Fact]
        public void SearchOfAVolumeNoLongerMountedIsInterrupted()
        {
            var job = CreateJob(Path.Combine(_mountPath, "gone"), true);

            // A mount path that does not exist throws DirectoryNotFoundException out of the
            // action.
            Assert.Throws<DirectoryNotFoundException>(() => job.Run());
            // The job's status is left as Interrupted after that failure.
            Assert.Equal(JobStatus.Interrupted, job.Status);
        }
    }
}
