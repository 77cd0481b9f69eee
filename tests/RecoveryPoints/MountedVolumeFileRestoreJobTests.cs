/*
 * Restores files from a temporary mount folder into a target folder and checks the copies, the
 * per-file notices and the progress. Each test instance has its own root, which Dispose deletes.
 * CreateJob fills a request with file names relative to the mount point and a notifier that
 * appends to a list, then initializes the job. Run invokes the non-public JobActionInternal
 * delegate through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Implementation.FileSearch.Jobs;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Restoring files found by a file search from the mounted volume image to a folder.
    /// </summary>
    public class MountedVolumeFileRestoreJobTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps tests from sharing the mount and target trees.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p5-restore-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A recursive delete removes both the mount and target trees built under the root.
            Directory.Delete(_root, true);
        }

        private MountedVolumeFileRestoreJob CreateJob(List<string> restored, params string[] fileNames)
        {
            var request = new MountedVolumeFileRestoreJobRequest
            {
                MountPoint = Path.Combine(_root, "mount"),
                TargetPath = Path.Combine(_root, "target"),
                VolumeImageDisplayName = "C:",
                FileRestoredNotifier = restored.Add,
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object,
            };
            // The names are relative to MountPoint, and the same relative path is rebuilt under
            // TargetPath.
            request.FileNames.AddRange(fileNames);
            var job = new MountedVolumeFileRestoreJob(request)
            {
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            job.Initialize();
            return job;
        }

        private static void Run(MountedVolumeFileRestoreJob job)
        {
            ((Action)typeof(MountedVolumeFileRestoreJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job))();
        }

        [Fact]
        public void TheFilesAreCopiedWithTheirFoldersAndEachIsReported()
        {
            Directory.CreateDirectory(Path.Combine(_root, "mount", "Users", "Docs"));
            File.WriteAllText(Path.Combine(_root, "mount", "Users", "Docs", "a.txt"), "first");
            File.WriteAllText(Path.Combine(_root, "mount", "b.txt"), "second");
            var restored = new List<string>();
            var job = CreateJob(restored, Path.Combine("Users", "Docs", "a.txt"), "b.txt");

            Run(job);

            // The file's folders are created under the target, so a.txt lands in
            // target/Users/Docs.
            Assert.Equal("first", File.ReadAllText(Path.Combine(_root, "target", "Users", "Docs", "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(_root, "target", "b.txt")));
            // Every restored file is reported once through the notifier.
            Assert.Equal(2, restored.Count);
            // Two of two files done gives 100.
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void AFileMissingFromTheMountFailsTheRestoreAfterTheFilesBeforeIt()
        {
            Directory.CreateDirectory(Path.Combine(_root, "mount"));
            File.WriteAllText(Path.Combine(_root, "mount", "b.txt"), "second");
            var restored = new List<string>();
            var job = CreateJob(restored, "b.txt", "gone.txt");

            // The missing second file makes FileNotFoundException escape the action.
            Assert.Throws<FileNotFoundException>(() => Run(job));
            // The file before the missing one was already restored and reported before the
            // failure.
            Assert.Equal(new[] { "b.txt" }, restored);
            // One of two files done leaves progress at 50, so progress moves per file.
            Assert.Equal(50UL, job.Progress);
        }
    }
}
