/*
 * Tests two boot CD steps, CopyFilesJob and DeleteBootCdTemporaryFilesJob, against real files in a
 * temporary folder that the constructor creates and Dispose removes. Parent returns a fake parent
 * job with CancellationToken.None and one status writer fake shared across the test, whose calls
 * are checked afterwards. Run reads the non-public JobActionInternal of whatever job it is given
 * and calls it synchronously. Write lays out the source files, and CleanUp builds, initializes and
 * runs the cleanup step in one call.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class BootCdFileStepsTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance keeps the real file operations apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-bootcdfiles-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both jobs of a test share this writer, so the test can check that status was written.
        /// </summary>
        private readonly Fake<IStatusWriter> _statusWriter = new Fake<IStatusWriter>();

        public BootCdFileStepsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private IBootCdBuilderJob Parent()
        {
            return new Fake<IBootCdBuilderJob>()
                .Returns("get_CancellationToken", CancellationToken.None)
                .Returns("get_StatusWriter", _statusWriter.Object).Object;
        }

        private static void Run(object job)
        {
            // The property is found on the runtime type because the two job types differ.
            var action = (Action)job.GetType()
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        /// <summary>
        /// The temporary folder template is "bootcd_tmp", and RelatedBootCd names an ISO that no
        /// test writes.
        /// </summary>
        private DeleteBootCdTemporaryFilesJob CleanUp(string work)
        {
            var job = new DeleteBootCdTemporaryFilesJob(new DeleteBootCdTemporaryFilesJobRequest
            {
                ParentBackgroundJob = Parent(),
                PathToCleanUp = work,
                TemporaryDirectoryNameTemplate = "bootcd_tmp",
                RelatedBootCd = Path.Combine(_folder, "boot.iso"),
            })
            {
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();

            Run(job);
            return job;
        }

        private string Write(string relativePath)
        {
            var path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file's text is its own relative path, only so that it is not empty.
            File.WriteAllText(path, relativePath);
            return path;
        }

        [Fact]
        public void TheFilesOfThePeImageAreCopiedWithTheirFolders()
        {
            Write(Path.Combine("pe", "boot.wim"));
            Write(Path.Combine("pe", "drivers", "net.inf"));
            var destination = Path.Combine(_folder, "iso");
            var job = new CopyFilesJob(new CopyFilesJobRequest
            {
                ParentBackgroundJob = Parent(),
                SourcePath = Path.Combine(_folder, "pe", "*"),
                DestinationPath = destination,
                Summary = "copy",
            })
            {
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();

            Run(job);

            Assert.True(File.Exists(Path.Combine(destination, "boot.wim")));
            Assert.True(File.Exists(Path.Combine(destination, "drivers", "net.inf")));
            Assert.Equal(100UL, (ulong)job.Progress);
            // The copy writes at least one status through the parent's writer.
            Assert.Contains("WriteStatus", _statusWriter.Calls);
        }

        [Fact]
        public void AMissingSourceFailsTheCopy()
        {
            var job = new CopyFilesJob(new CopyFilesJobRequest
            {
                ParentBackgroundJob = Parent(),
                SourcePath = Path.Combine(_folder, "missing", "*"),
                DestinationPath = Path.Combine(_folder, "iso"),
            })
            {
                IOFacade = new IOFacade(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();

            Assert.Throws<DirectoryNotFoundException>(() => Run(job));
        }

        [Fact]
        public void TheTemporaryFoldersAndFilesOfTheBuildAreDeleted()
        {
            // The work folder holds a "bootcd_tmp1" folder with a nested subfolder plus a loose
            // log.txt; the assertion expects the whole work folder to be gone.
            Write(Path.Combine("work", "bootcd_tmp1", "a.bin"));
            Write(Path.Combine("work", "bootcd_tmp1", "sub", "b.bin"));
            Write(Path.Combine("work", "log.txt"));
            var work = Path.Combine(_folder, "work");
            var job = CleanUp(work);

            Assert.False(Directory.Exists(work));
            Assert.Equal(100UL, (ulong)job.Progress);
        }

        [Fact]
        public void TheCleanupOfATemporaryFolderThatIsGoneSucceeds()
        {
            // The work folder is never created, yet the cleanup still finishes at 100 percent.
            var work = Path.Combine(_folder, "work");
            var job = CleanUp(work);

            Assert.Equal(100UL, (ulong)job.Progress);
        }
    }
}
