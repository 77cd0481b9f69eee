/*
 * Builds an agent's recovery points check job with a real job builder over a container of
 * member-name-configured services, runs its non-public action, and returns whatever it threw. The
 * mount test fails one of two volumes and expects a single check failure naming only that volume,
 * one failure event, and both volumes tried. The orphaned-images test expects only the orphan from
 * the agent's own repository to be locked for delete and deleted, with no error and no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.Ioc;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Utilities;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The mount and orphaned-image checks as an agent's recovery points check creates them through the Core's job
    /// builder and runs them.
    /// </summary>
    public class AgentVolumesCheckJobsTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// Holds the services that the injector behind the job builder can supply; each test adds
        /// its own registrations.
        /// </summary>
        private readonly Container _container = new Container();
        /// <summary>
        /// Images by id. FindVolumeImage looks them up here, so an unknown id throws from the
        /// dictionary indexer.
        /// </summary>
        private readonly Dictionary<string, IVolumeImage> _images = new Dictionary<string, IVolumeImage>();
        /// <summary>
        /// The generator the job itself uses, whose calls are asserted; it is not the instance
        /// registered in the container.
        /// </summary>
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();

        public AgentVolumesCheckJobsTests()
        {
            _container.RegisterInstance(typeof(IRateCalculatorFactory), new RateCalculatorFactory());
            _container.RegisterInstance(typeof(IBackgroundJobEventGenerator), new Fake<IBackgroundJobEventGenerator>().Object);
            _container.RegisterInstance(typeof(IEventGenerator), new Fake<IEventGenerator>().Object);
            _container.RegisterInstance(typeof(IPowerShellExecutionService), new Fake<IPowerShellExecutionService>().Object);
            _container.RegisterInstance(typeof(IBackgroundJobReportingComponentsFactory), new Fake<IBackgroundJobReportingComponentsFactory>().Object);
            _container.RegisterInstance(typeof(IWhiteLabelingService), new Fake<IWhiteLabelingService>().Object);
        }

        [Fact]
        public void TheMountCheckMountsEveryVolumeAndFailsTheCheckNamingTheOneThatDidNotMount()
        {
            var mounted = new List<string>();
            // Records each volume it is asked to mount and throws for D:, so C: mounts and D:
            // fails.
            var helper = new Fake<ICheckJobHelper>().On("MountVolumeImage", args =>
            {
                var image = (IVolumeImage)args[0];
                mounted.Add(image.VolumeDisplayName);
                if (image.VolumeDisplayName == "D:")
                {
                    throw new NotSupportedException("Volume image 'D:' can't be mounted: the virtual disk driver is not installed on this machine.");
                }

                return null;
            });
            _container.RegisterInstance(typeof(ICheckJobHelperFactory), new Fake<ICheckJobHelperFactory>().Returns("Create", helper.Object).Object);

            var error = RunCheck(RecoveryPointsCheckTargets.MountVolume, "C:", "D:");

            // The run ends in an AggregateException; Flatten collapses any nesting, and exactly
            // one check failure must remain.
            var failure = Assert.IsType<RecoveryPointCheckException>(((AggregateException)error).Flatten().InnerExceptions.Single());
            // A failure on D: does not stop the check from trying both volumes, C: first.
            Assert.Equal(new[] { "C:", "D:" }, mounted);
            Assert.Contains("D:", failure.Message);
            Assert.DoesNotContain("C:", failure.Message);
            // Exactly one generic method was called on the event generator, and its type argument
            // is the failure event.
            Assert.Equal(typeof(RecoveryPointCheckFailedEvent), _events.Methods.Single().GetGenericArguments()[0]);
            // The case-insensitive suffix matches both mount and dismount calls; C: is mounted and
            // then dismounted, and D: is only mounted because its mount threw.
            Assert.Equal(new[] { "MountVolumeImage", "DismountVolumeImage", "MountVolumeImage" },
                helper.Calls.Where(x => x.EndsWith("mountVolumeImage", StringComparison.OrdinalIgnoreCase)));
        }

        [Fact]
        public void TheOrphanedCheckDeletesTheOrphanedImagesOfTheAgentsRepositoryThroughTheDeleter()
        {
            var repository = new Fake<IRepository>().Returns("get_Id", Guid.NewGuid()).Object;
            var orphan = CreateImage("orphan");
            var deleted = new List<IVolumeImage>();
            var deleter = new Fake<IVolumeImageDeleter>().Returns("StartDelete", Task.FromResult(0));
            // Only the first point belongs to the agent's repository; the second lies in another
            // repository and holds a different orphan.
            var points = new Dictionary<string, IRecoveryPoint>
            {
                { "rp-1", CreateRecoveryPoint(repository.Id, orphan) },
                { "rp-2", CreateRecoveryPoint(Guid.NewGuid(), CreateImage("elsewhere")) },
            };
            // These registrations live in the container, apart from the providers set on the job
            // in RunCheck.
            _container.RegisterInstance(typeof(IAgentNameSelector), new Fake<IAgentNameSelector>().Object);
            _container.RegisterInstance(typeof(IAgentsRecoveryPointsProvider), new Fake<IAgentsRecoveryPointsProvider>().Returns("GetAgentRepository", repository).Object);
            _container.RegisterInstance(typeof(IRecoveryPointsProvider), new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points.ToRecoveryPointsDictionary()).Object);
            // Locking for delete records the images it is given and hands back the deleter.
            _container.RegisterInstance(typeof(IRecoveryPointsService), new Fake<IRecoveryPointsService>().On("LockForDelete", args =>
            {
                deleted.AddRange((IEnumerable<IVolumeImage>)args[0]);
                return deleter.Object;
            }).Object);

            // Both flags are set, so the check finds orphans and also deletes them.
            var error = RunCheck(RecoveryPointsCheckTargets.FindJunkVolumes | RecoveryPointsCheckTargets.DeleteJunkVolumes);

            Assert.Null(error);
            Assert.Empty(_events.Calls);
            // Only the orphan from the agent's repository was locked for delete; the other
            // repository's orphan was left alone.
            Assert.Same(orphan, deleted.Single());
            // The deleter is started and then disposed, in that order.
            Assert.Equal(new[] { "StartDelete", "Dispose" }, deleter.Calls);
        }

        /// <summary>
        /// The name serves as both id and display name, and the image is stored so a lookup by id
        /// finds it.
        /// </summary>
        private IVolumeImage CreateImage(string name)
        {
            var image = new Fake<IVolumeImageInternal>()
                .Returns("get_Id", name)
                .Returns("get_VolumeDisplayName", name)
                .Returns("GetInfo", new VolumeImageInfo())
                .Returns("LockChain", new Fake<IVolumeImageLock>().Object).Object;
            _images[name] = image;
            return image;
        }

        private static IRecoveryPoint CreateRecoveryPoint(Guid repositoryId, IVolumeImage orphan)
        {
            return new Fake<IRecoveryPoint>()
                .Returns("get_RepositoryId", repositoryId)
                .Returns("GetOrphanVolumeImages", new[] { orphan }).Object;
        }

        /// <summary>
        /// Runs the recovery points check of the agent for the given images and returns what it threw.
        /// </summary>
        private Exception RunCheck(RecoveryPointsCheckTargets targets, params string[] imageNames)
        {
            // A check of one agent with the given targets; each named image is created and added
            // to the request by id.
            var request = new CheckAgentRecoveryPointsJobRequest { Targets = targets };
            request.AgentIds.Add(_agentId);
            foreach (var name in imageNames)
            {
                CreateImage(name);
                request.VolumeImagesIds.Add(name);
            }

            var job = new CheckAgentRecoveryPointsJob(request)
            {
                BackgroundJobBuilder = new BackgroundJobInstanceBuilder(new DependencyInjector(_container)),
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().On("FindVolumeImage", args => _images[(string)args[0]]).Object,
                AgentsRecoveryPointsProvider = new Fake<IAgentsRecoveryPointsProvider>()
                    .Returns("GetAgentRecoveryPointsInfo", new AgentRecoveryPointsInfo { RecoveryPointCount = 2 }).Object,
                VolatileVolumeImagesRegistry = new Fake<IVolatileVolumeImagesRegistryService>().On("ExcludeRegistered", args => args[0]).Object,
                FileSystemCompatibilityValidator = new Fake<IFileSystemCompatibilityValidator>()
                    .Returns("IsVolumeFileSystemCompatible", true)
                    .Returns("IsVolumeDeduplicationCompatible", true)
                    .Returns("IsSingleInstanceStorageCompatible", true).Object,
                MetadataCacheService = new Fake<IMetadataCacheService>().Object,
                EventGenerator = _events.Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
            };
            var action = (Action)typeof(CheckAgentRecoveryPointsJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            // Record.Exception returns null when the action completes without throwing.
            return Record.Exception(action);
        }
    }
}
