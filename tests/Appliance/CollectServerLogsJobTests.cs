/*
 * Runs the server log collection job synchronously against a log folder inside a temp directory
 * unique to each instance. Run takes the non-public JobActionInternal delegate declared on
 * BackgroundJob and invokes it. Each job gets an ApplianceLogsCollector bound to the folder it
 * archives.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Replay.Common.Implementation.Appliance;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class CollectServerLogsJobTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-logs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void TheServerLogsAreArchivedIntoTheLogsFolder()
        {
            var logs = Path.Combine(_folder, "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "Core.log"), "started");
            var target = Path.Combine(_folder, "OMSA_logs");

            // Collection leaves exactly one zip in LogsPath. The log file appears in it as an
            // entry under its own name, with its content unchanged.
            Run(new CollectServerLogsJob(new CollectServerLogsJobRequest { LogsPath = target }) { ApplianceLogsCollector = new ApplianceLogsCollector(logs) });

            var archive = Directory.GetFiles(target).Single();
            Assert.EndsWith(".zip", archive);
            using (var zip = ZipFile.OpenRead(archive))
            using (var reader = new StreamReader(zip.GetEntry("Core.log").Open()))
            {
                Assert.Equal("started", reader.ReadToEnd());
            }
        }

        [Fact]
        public void AMissingLogFolderFailsTheJobAndLeavesNoArchive()
        {
            var target = Path.Combine(_folder, "OMSA_logs");

            // A collector pointed at a folder that does not exist makes the job throw
            // OperationFailedException.
            Assert.Throws<Replay.Core.Implementation.OperationFailedException>(() => Run(new CollectServerLogsJob(new CollectServerLogsJobRequest { LogsPath = target }) { ApplianceLogsCollector = new ApplianceLogsCollector(Path.Combine(_folder, "none")) }));

            // GetFiles would throw if the target folder were absent. So this also expects the job
            // to have created LogsPath before failing, with no archive left in it.
            Assert.Empty(Directory.GetFiles(target));
        }

        private static void Run(BackgroundJob job)
        {
            ((Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job))();
        }
    }
}
