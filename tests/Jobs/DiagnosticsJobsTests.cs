/*
 * Runs the bodies of diagnostics jobs directly and checks two things. First, collecting
 * repository-structure info asks for a dump named after the Core's display name, placed in the
 * destination folder, with the collecting job as its parent. Second, the dump job writes no file
 * when the repository storage is empty. Run reaches the non-public JobActionInternal through
 * reflection, so each job body runs synchronously on the test thread without any job service.
 */
using System;
using System.IO;
using System.Reflection;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics.Jobs;
using Replay.Core.Implementation.Repositories;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class DiagnosticsJobsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-rsd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Empty repository storage, disposed in Dispose. WithoutRepositoriesNoDumpIsWritten
        /// depends on it holding nothing.
        /// </summary>
        private readonly RepositoriesStorage _repositories = new RepositoriesStorage();

        public void Dispose()
        {
            _repositories.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void DiagnosticInfoAsksForARepositoryStructureDumpNamedAfterTheCore()
        {
            var collect = Collect();
            DumpRepositoryStructureJobRequest dumpRequest = null;
            // CreateJob captures the dump request and then throws, which stops the collecting job
            // right after it asks for the dump. The test expects that exception to come out of
            // Run.
            collect.BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", a =>
            {
                dumpRequest = (DumpRepositoryStructureJobRequest)a[0];
                throw new InvalidOperationException("no job");
            }).Object;

            Assert.Throws<InvalidOperationException>(() => Run(collect));
            // "core1" comes from the faked ReadConfiguration. The expected path is _folder
            // combined with "core1.rsd".
            Assert.Equal(Path.Combine(_folder, "core1.rsd"), dumpRequest.DumpFileName);
            Assert.Same(collect, dumpRequest.ParentBackgroundJob);
        }

        [Fact]
        public void WithoutRepositoriesNoDumpIsWritten()
        {
            var file = Path.Combine(_folder, "core1.rsd");
            // The dump job is wired to the empty _repositories, with a collecting job as its
            // parent.
            var dump = new DumpRepositoryStructureJob(new DumpRepositoryStructureJobRequest { ParentBackgroundJob = Collect(), DumpFileName = file })
            {
                RepositoriesProvider = _repositories
            };

            Run(dump);

            Assert.False(File.Exists(file));
        }

        private CollectDiagnosticInfoJob Collect()
        {
            return new CollectDiagnosticInfoJob(new CollectDiagnosticInfoJobRequest { InfoType = DiagnosticInfoTypes.RepositoriesStructure, DestinationFolder = _folder })
            {
                // Only ReadConfiguration is faked. It supplies the display name that the dump file
                // name is built from.
                CoreSettingsService = new Fake<ICoreSettingsService>().Returns("ReadConfiguration", new CoreSettings { DisplayName = "core1" }).Object
            };
        }

        /// <summary>
        /// GetProperty returns null if JobActionInternal is renamed or made static, and GetValue
        /// would then throw. The property's value must be an Action, or the cast throws.
        /// </summary>
        private static void Run(BackgroundJob job)
        {
            ((Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job))();
        }
    }
}
