/*
 * Drives a scheduled restore command against a local archive path that the disk layout helper
 * reports as absent, and expects InvalidBackupTargetException naming that path. The command gets
 * its collaborators through properties. Fakes record their calls, so empty call lists show that
 * the check helper and the job service were never reached.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.Backup.Checks;
using Replay.Core.Implementation.Backup.Scheduling;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Scheduled import of an archive: a missing archive folder fails the run before the archive is checked or anything is queued.
    /// </summary>
    public class ScheduledRestoreCommandTests
    {
        [Fact]
        public void AMissingArchiveFolderFailsTheRunWithoutCheckingOrQueuing()
        {
            var events = new Fake<IEventGenerator>();
            var jobs = new Fake<IBackgroundJobService>();
            var checks = new Fake<ICheckBackupJobHelper>();
            // The layout helper answers false for IsDirectoryExists, and the factory's Create
            // hands back this one instance, so every directory test the command makes sees the
            // archive as missing.
            var layout = new Fake<IDiskLayoutHelper>().Returns("IsDirectoryExists", false).Object;
            var command = new ScheduledRestoreCommand(new ScheduledRestoreJobConfiguration { Id = Guid.NewGuid(), Location = new LocalBackupLocation { Path = "/no/such/archive" } })
            {
                BackgroundJobService = jobs.Object,
                EventGenerator = events.Object,
                DiskLayoutHelperFactory = new Fake<IDiskLayoutHelperFactory>().Returns("Create", layout).Object,
                CheckBackupJobHelper = checks.Object
            };

            var exception = Assert.Throws<InvalidBackupTargetException>(() => command.Execute());

            Assert.Contains("/no/such/archive", exception.Message);
            Assert.Empty(checks.Calls);
            Assert.Empty(jobs.Calls);
            // The failed run raises exactly two events through the event generator, even though
            // nothing was checked or queued.
            Assert.Equal(2, events.Calls.Count);
        }
    }
}
