/*
 * Runs a forced scheduled archive through the started Core. A repository from
 * DvmRepositoryCreationTests gets one built volume image, and a maintenance job refreshes its
 * recovery point cache. A paused daily schedule that archives to a temp folder is loaded into
 * IScheduledBackupService by restoring its configuration from a fake backup container. Forcing the
 * schedule starts one backup job. The test waits for that job, then checks that it succeeded and
 * that the schedule recorded the image's timestamp as the last archived point.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A forced scheduled archive of a machine with a recovery point in a DVM repository, through the started Core.
    /// </summary>
    public class ScheduledArchiveTests
    {
        [Fact]
        public void AForcedScheduledArchiveRecordsTheTimeOfTheLastArchivedPoint()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid());
                // Refreshes the recovery point cache after the image is built and before the
                // schedule is forced.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                var folder = Path.Combine(Path.GetTempPath(), "p6-scheduled-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var schedule = new ScheduledBackupJobConfiguration
                    {
                        Id = Guid.NewGuid(),
                        Location = new LocalBackupLocation { Path = folder, RecycleAction = SegmentRecycleAction.Archive },
                        ScheduleConfiguration = new DailyScheduleConfiguration { IsPaused = true }
                    };
                    schedule.AgentIds.Add(image.AgentId);
                    var service = Container.Current.Resolve<IScheduledBackupService>();
                    ((IBackupableService)service).RestoreConfiguration(new Fake<IServicesConfigurationBackupContainer>().Returns("GetDataEntries", new[] { "schedule" }).Returns("ReadObject", schedule).Object);

                    service.ForceScheduledBackup(new GuidCollection { schedule.Id });
                    // Single expects exactly one active backup job. Wait blocks until that job
                    // ends, so its status and the recorded timestamp are final when checked.
                    var job = Container.Current.Resolve<IBackgroundJobsProvider>().ActiveJobs.OfType<IBackupJob>().Single();
                    ((IProlongedAction)job).Wait();

                    Assert.Equal(JobStatus.Succeeded, job.Status);
                    var recorded = (ScheduledBackupJobConfiguration)service.ScheduledBackups.ScheduledArchives.Single();
                    // The recorded value is read back from the service's scheduled archives and
                    // must equal the image header's UTC timestamp.
                    Assert.Equal(image.Header.ReplayInfo.UtcTimestamp, recorded.LastArchivedRecoveryPointTimestamp);
                }
                finally
                {
                    // The folder is deleted recursively, since the archive writes into it.
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
