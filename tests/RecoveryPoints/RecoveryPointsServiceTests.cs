/*
 * Checks when the recovery points service starts a delete job and when it refuses or returns
 * nothing. Every collaborator is a fake. The fakes for storage, agents' recovery points,
 * maintenance and jobs are fields, so a test can set their answers and read their call logs. Any
 * push returns the same fake job, so a returned job can be compared by identity.
 * GiveAgentImagesCreatedAt makes storage return one recovery point holding images at the given
 * times, and AdHocRequest asks to delete the test agent's points between _start and _end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RecoveryPointsServiceTests
    {
        /// <summary>
        /// _start and _end are one day apart and form the range of every ad hoc request.
        /// </summary>
        private static readonly DateTime _start = new DateTime(2021, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime _end = new DateTime(2021, 3, 2, 0, 0, 0, DateTimeKind.Utc);

        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Fake<IRecoveryPointsStorage> _storage = new Fake<IRecoveryPointsStorage>();
        private readonly Fake<IAgentsRecoveryPointsProvider> _agentsRecoveryPoints = new Fake<IAgentsRecoveryPointsProvider>();
        private readonly Fake<IRepositoriesMaintenanceManager> _maintenance = new Fake<IRepositoriesMaintenanceManager>();
        private readonly Fake<IBackgroundJobService> _jobs = new Fake<IBackgroundJobService>();
        private readonly Fake<IBackgroundJob> _job = new Fake<IBackgroundJob>();

        public RecoveryPointsServiceTests()
        {
            // Pushing any job returns _job, so a test can compare the returned job and read the
            // calls made on it.
            _jobs.Returns("PushJobToStart", _job.Object);
        }

        private RecoveryPointsService CreateService()
        {
            return new RecoveryPointsService(
                new Fake<IConfigurationService>().Object,
                new Fake<IRepositoriesProvider>().Object,
                new Fake<IAgentsProvider>().Object,
                _jobs.Object,
                new Fake<IVolatileVolumeImagesRegistryService>().Object,
                new Fake<INightlyJobsService>().Object,
                _storage.Object,
                _maintenance.Object,
                _agentsRecoveryPoints.Object,
                new Fake<IEventGenerator>().Object,
                new Fake<IBackgroundJobsProvider>().Object,
                new Fake<ILocalMountService>().Object,
                new Fake<IRecoveryPointsCheckHelper>().Object,
                new Fake<IVolumeImageDeleterFactory>().Object);
        }

        private void GiveAgentImagesCreatedAt(params DateTime[] times)
        {
            // Each image answers only its creation time, which is what the range tests vary.
            var images = times.Select(t => new Fake<IVolumeImage>().Returns("get_UtcCreatedTimestamp", t).Object).ToList();
            var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_VolumeImages", images);
            var points = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>()
                .Returns("get_Values", new List<IRecoveryPoint> { recoveryPoint.Object });
            _storage.Returns("QueryRecoveryPoints", points.Object);
        }

        private AdHocDeleteRecoveryPointsRequest AdHocRequest()
        {
            var request = new AdHocDeleteRecoveryPointsRequest { StartTime = _start, EndTime = _end };
            request.AgentIds.Add(_agentId);
            return request;
        }

        [Fact]
        public void AdHocDeleteStartsAJobForImagesInTheRange()
        {
            // An image exactly at the start is inside the range, so the start is inclusive.
            GiveAgentImagesCreatedAt(_start);

            var job = CreateService().DeleteRecoveryPoints(AdHocRequest());

            Assert.Same(_job.Object, job);
            // The service waits for the agent's repository maintenance to finish and chains
            // further work onto the job with ContinueWith.
            Assert.Contains("WaitAgentRepositoryMaintenanceFinished", _maintenance.Calls);
            Assert.Contains("ContinueWith", _job.Calls);
        }

        [Fact]
        public void AdHocDeleteRangeLeavesOutItsEnd()
        {
            // One image sits exactly at the end and one a tick before the start, so neither is in
            // range: the end is exclusive.
            GiveAgentImagesCreatedAt(_end, _start.AddTicks(-1));

            // No image in range makes the delete throw, and no job is pushed.
            Assert.Throws<InvalidOperationException>(() => CreateService().DeleteRecoveryPoints(AdHocRequest()));
            Assert.DoesNotContain("PushJobToStart", _jobs.Calls);
        }

        [Fact]
        public void DeleteForAnAgentWithoutRepositoryStartsNothing()
        {
            var request = new DeleteAllRecoveryPointsJobRequest();
            request.AgentIds.Add(_agentId);

            // The agent's repository is not set up here, and a delete-all request then returns
            // null without pushing a job.
            Assert.Null(CreateService().DeleteRecoveryPoints(request));
            Assert.DoesNotContain("PushJobToStart", _jobs.Calls);
        }

        [Fact]
        public void DeleteIsRefusedWhileTheRepositoryIsNotMaintained()
        {
            var repository = new Fake<IRepository>().Returns("get_Id", Guid.NewGuid());
            // The agent has a repository, but the maintenance manager reports it as not
            // maintained.
            _agentsRecoveryPoints.Returns("GetAgentRepository", repository.Object);
            _maintenance.Returns("IsRepositoryMaintained", false);

            // The refusal is an InvalidOperationException, raised before any job is pushed.
            Assert.Throws<InvalidOperationException>(() => CreateService().DeleteRecoveryPoints(AdHocRequest()));
            Assert.DoesNotContain("PushJobToStart", _jobs.Calls);
        }

        [Fact]
        public void AgentWithoutRecoveryPointsGetsNoDeleteJob()
        {
            // An empty dictionary means the agent has no recovery points.
            _storage.Returns("QueryRecoveryPoints", new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>().Object);

            // Both the full delete and the old-points delete return null and push no job.
            Assert.Null(CreateService().DeleteAgentRecoveryPoints(_agentId));
            Assert.Null(CreateService().DeleteOldRecoveryPoints(_agentId));
            Assert.DoesNotContain("PushJobToStart", _jobs.Calls);
        }
    }
}
