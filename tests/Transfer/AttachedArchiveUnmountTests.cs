/*
 * Archives one agent's image from a new DVM repository into a temporary local folder, then creates
 * a backup repository over that folder so the Core attaches the archive as a second repository.
 * The test waits for repository maintenance and checks that the attached repository brings one
 * volume image and a second known agent. It then unmounts the attached repository and checks that
 * both are gone while the original agent stays known. The folder is deleted in a finally block, so
 * it goes even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// An archive of a machine's recovery point in a DVM repository, attached through the started Core and unmounted again.
    /// </summary>
    public class AttachedArchiveUnmountTests
    {
        [Fact]
        public void AnUnmountedArchiveTakesItsMachineAndItsRecoveryPointsAway()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var agentId = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid()).AgentId;
                // The recovery points cache is refreshed before the archive job runs against the
                // same repository.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                var folder = Path.Combine(Path.GetTempPath(), "p6-unmount-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var location = new LocalBackupLocation { Path = folder };
                    var archive = new BackupJobRequest { Location = location, BackupVersion = BackupVersion.One, MaxSegmentSizeMB = -1 };
                    archive.AgentIds.Add(agentId);
                    Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.RunJob(archive).Status);
                    var service = Container.Current.Resolve<IBackupRepositoryService>();
                    // The archive's own location is reused here, so the new backup repository
                    // reads exactly what the job above wrote.
                    service.Create(new BackupRepositoryConfiguration { Name = "Archive", Locations = new BackupLocationCollection { location } });
                    // Waits up to one minute for maintenance to finish before the repositories,
                    // recovery points and agents are read below.
                    Container.Current.Resolve<IRepositoriesMaintenanceManager>().WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMinutes(1));
                    // Single throws unless exactly one repository other than the original exists,
                    // so this also asserts that Create attached one repository.
                    var attached = Container.Current.Resolve<IRepositoriesProvider>().AllRepositories.Values.Single(x => x.Id != repository.Id);
                    var points = Container.Current.Resolve<IRecoveryPointsProvider>();
                    Assert.Single(points.VolumeImages, x => x.RepositoryInfo.Id == attached.Id);
                    Assert.Equal(2, Container.Current.Resolve<IAgentsProvider>().AllKnownAgents.Count);

                    // Unmounting uses the id found above, not the name given at creation.
                    service.Unmount(attached.Id);

                    Assert.DoesNotContain(points.VolumeImages, x => x.RepositoryInfo.Id == attached.Id);
                    // Before the unmount the Core knew two agents; afterwards only the original
                    // agentId may remain.
                    Assert.Equal(agentId, Container.Current.Resolve<IAgentsProvider>().AllKnownAgents.Keys.Single());
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
