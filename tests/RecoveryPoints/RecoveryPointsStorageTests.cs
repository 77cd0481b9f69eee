/*
 * Exercises the recovery point catalog, built over a factory whose two collaborators are null. The
 * tests cover lookups of unknown ids, an empty catalog's answers for an agent, the layout of a
 * recovery point id, and how RecoveryPointAdded listeners are kept apart from each other.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RecoveryPointsStorageTests
    {
        private static RecoveryPointsStorage CreateCatalog()
        {
            return new RecoveryPointsStorage(new RecoveryPointsFactory(null, null));
        }

        [Fact]
        public void UnknownRecoveryPointIsNotFound()
        {
            var catalog = CreateCatalog();
            string id = RecoveryPoint.MakeRecoveryPointId(Guid.NewGuid(), Guid.NewGuid(), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));

            // Lookups of an unknown or empty id by the safe and find methods return null, while
            // GetRecoveryPoint throws.
            Assert.Null(catalog.SafeGetRecoveryPoint(id));
            Assert.Null(catalog.FindRecoveryPoint(string.Empty, true));
            Assert.Throws<RecoveryPointNotFoundException>(() => catalog.GetRecoveryPoint(id));
        }

        [Fact]
        public void EmptyCatalogHasNothingForAnAgent()
        {
            var catalog = CreateCatalog();
            Guid agentId = Guid.NewGuid();

            Assert.False(catalog.AgentHasRecoveryPoints(agentId));
            Assert.Empty(catalog.QueryRecoveryPoints(agentId));
            // A null image is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => catalog.AddVolumeImage(null));
        }

        [Fact]
        public void RecoveryPointIdJoinsRepositoryAgentAndTime()
        {
            var repositoryId = new Guid("11111111-1111-1111-1111-111111111111");
            var agentId = new Guid("22222222-2222-2222-2222-222222222222");

            string id = RecoveryPoint.MakeRecoveryPointId(repositoryId, agentId, new DateTime(2020, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc));

            // The id is the repository GUID, '#', the agent GUID, then '-' yyyyMMdd '-' HHmmss
            // followed by four fraction digits, so 03:04:05.678 becomes 0304056780.
            Assert.Equal("11111111-1111-1111-1111-111111111111#22222222-2222-2222-2222-222222222222-20200102-0304056780", id);
        }

        [Fact]
        public void AListenerThatFailsKeepsNoOtherFromHearingOfANewRecoveryPoint()
        {
            var catalog = CreateCatalog();
            var heard = new List<string>();
            // The first listener throws, and the later one must still be called.
            catalog.RecoveryPointAdded += (sender, args) => throw new InvalidOperationException("listener failed");
            catalog.RecoveryPointAdded += (sender, args) => heard.Add(args.RecoveryPoint.Id);
            // Only the id, agent, repository and creation time are given values on the fake image.
            var image = new Fake<IVolumeImageInternal>()
                .Returns("get_Id", "img-1")
                .Returns("get_AgentId", Guid.NewGuid())
                .Returns("get_RepositoryId", Guid.NewGuid())
                .Returns("get_UtcCreatedTimestamp", DateTime.UtcNow);

            catalog.AddVolumeImage(image.Object);

            // The exception does not stop AddVolumeImage, and the remaining listener hears of
            // exactly one new recovery point.
            Assert.Single(heard);
        }
    }
}
