/*
 * Tests the groups service and the reports helper over a temporary configuration folder and an
 * in-memory storage of machines. Each CreateService call builds a new service over the same
 * folder. Anything read from a fresh service therefore shows what was written to the folder.
 * Dispose deletes the folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Groups;
using Replay.Core.Implementation.Reporting.Commands.Accessories;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Groups of machines: an archive's backup group is kept in the configuration and the reports take its machines.
    /// </summary>
    public class AgentsGroupsTests : IDisposable
    {
        /// <summary>
        /// Unique per test class instance, and removed in Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p1-groups-test-" + Guid.NewGuid().ToString("N"));
        private readonly AgentsStorage _agents = new AgentsStorage();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private AgentsGroupsService CreateService()
        {
            // A new ConfigurationService each time, over the same folder and the same machine
            // storage.
            return new AgentsGroupsService(new AgentsGroupsStorage(new ConfigurationService(_folder), _agents));
        }

        [Fact]
        public void AReportOfABackupGroupCoversTheMachinesOfItsArchive()
        {
            var archiveId = Guid.NewGuid();
            var archive = new Fake<IRepository>().Returns("get_Id", archiveId).Object;
            // Only this machine returns the archive as its repository; the other has no Repository
            // set on its fake.
            var inArchive = new Fake<IAgent>().Returns("get_Id", Guid.NewGuid()).Returns("get_Repository", archive).Object;
            var elsewhere = new Fake<IAgent>().Returns("get_Id", Guid.NewGuid()).Object;
            _agents.Add(inArchive);
            _agents.Add(elsewhere);
            CreateService().AddBackupGroup(archiveId, "Archive 1");

            // Names each machine "machine " followed by the first argument of the call.
            var names = new Fake<IAgentNameSelector>().On("SelectAgentDisplayName", args => "machine " + args[0]).Object;
            var supply = new AgentsReportsHelper(CreateService(), names).ComposeReportParameters(new[] { archiveId }, null);

            // Only the machine whose repository id equals archiveId belongs to the backup group.
            Assert.Equal(new[] { inArchive.Id }, supply.AllAgentIds.ToArray());
            Assert.Equal(new[] { "Archive 1" }, supply.AgentsGroupsNames.ToArray());
        }

        [Fact]
        public void AddingTheSameBackupGroupAgainKeepsOneGroupUnderTheNewNameAndRemovingItIsKept()
        {
            var archiveId = Guid.NewGuid();
            CreateService().AddBackupGroup(archiveId, "Archive 1");
            // The same archive id again, with a new name.
            CreateService().AddBackupGroup(archiveId, "Archive 1 renamed");

            var service = CreateService();
            // Single throws if the second add created a second group.
            var group = service.GroupsStorage.Groups.Values.Single();
            Assert.Equal("Archive 1 renamed", group.Name);
            Assert.Equal(AgentsGroupType.Backup, group.Type);

            service.RemoveGroup(group);
            // Read through a new service, so the removal must have reached the folder.
            Assert.Empty(CreateService().GroupsStorage.Groups);
        }

        [Fact]
        public void AReportOfAnUnknownGroupAsksTheDatabaseForNothing()
        {
            var supply = new AgentsReportsHelper(CreateService(), new Fake<IAgentNameSelector>().Object)
                .ComposeReportParameters(new[] { Guid.NewGuid() }, null);

            // The unknown id matches no group, so no machine ids are gathered.
            Assert.Empty(supply.AllAgentIds);
            Assert.False(supply.IsRequestToMongoDbNeeded);
        }
    }
}
