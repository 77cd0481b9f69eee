/*
 * Checks that the remote mount service tracks a mount reported from another machine only while a
 * replay engine connection shows that machine's image as mounted, and not when the volume is
 * mounted locally. The connection fake is a field, so a test can change the image and agent it
 * reports after the service is built; the service reads them again on each query. CreateService
 * wires one agent, a recovery point lookup that knows only _image, one connection, an empty backup
 * repository map and a local mount list that a test can fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Implementation.Mounts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RemoteMountServiceTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly IVolumeImage _image = new Fake<IVolumeImage>().Returns("get_Id", "image-1").Returns("get_RecoveryPointId", "rp-1").Object;
        private readonly Fake<IReplayEngineConnection> _connection = new Fake<IReplayEngineConnection>();
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();
        private readonly List<ILocalMount> _localMounts = new List<ILocalMount>();

        public RemoteMountServiceTests()
        {
            // By default the connection shows _image mounted for _agentId, which is what makes a
            // request count as a live remote mount.
            _connection.Returns("get_MountedImage", _image).Returns("get_MountedImageAgentId", _agentId);
        }

        private RemoteMountService CreateService()
        {
            var agent = new Fake<IAgent>().Returns("GetInfo", new AgentInfo { Id = _agentId, DisplayName = "agent" }).Object;
            var agents = new Dictionary<Guid, IAgent> { { _agentId, agent } };
            var allAgents = new Fake<IAgentsDictionary<IAgent>>().On("GetEnumerator", _ => agents.GetEnumerator());
            // Only the id image-1 resolves to an image; any other id gives null.
            var recoveryPoints = new Fake<IRecoveryPointsProvider>().On("FindVolumeImage", args => (string)args[0] == _image.Id ? _image : null);
            var replayEngine = new Fake<IReplayEngineService>().Returns("GetCurrentConnections", new[] { _connection.Object });
            var backups = new Fake<IBackupRepositoryService>().Returns("get_Repositories", new Dictionary<Guid, IBackupRepository>());
            return new RemoteMountService(
                _events.Object,
                recoveryPoints.Object,
                new Fake<IAgentsProvider>().Returns("get_AllAgents", allAgents.Object).Object,
                replayEngine.Object,
                new Fake<ILocalMountService>().Returns("GetMounts", _localMounts).Object,
                backups.Object);
        }

        private RemoteMountAddRequest Request()
        {
            // The volume GUID name here matches the local mount added in the second test.
            return new RemoteMountAddRequest
            {
                AgentId = _agentId.ToString(),
                VolumeImageId = _image.Id,
                MountType = MountType.Read,
                MountedVolumeGuidName = @"\\?\Volume{9}\",
                MountedVolumeDisplayName = "F:",
                RemoteMachineIpAddress = "10.0.0.2",
            };
        }

        [Fact]
        public void MountOnAnotherMachineIsTrackedUntilItsConnectionEnds()
        {
            var service = CreateService();

            service.AddRemoteMountItem(Request());

            var mount = Assert.Single(service.GetRemoteMounts(_agentId));
            Assert.Equal("10.0.0.2", mount.RemoteMachineIpAddress);
            // Adding a tracked mount raises an event.
            Assert.Contains("GenerateEvent", _events.Calls);

            // Once the connection no longer shows an image, the mount drops out of the list
            // without being removed explicitly.
            _connection.Returns("get_MountedImage", null);
            Assert.Empty(service.GetRemoteMounts());
        }

        [Fact]
        public void VolumeMountedHereOrWithoutConnectionIsNotTracked()
        {
            var service = CreateService();
            // A connection whose image belongs to another agent leaves the request untracked.
            _connection.Returns("get_MountedImageAgentId", Guid.NewGuid());
            service.AddRemoteMountItem(Request());
            Assert.Empty(service.GetRemoteMounts());

            _connection.Returns("get_MountedImageAgentId", _agentId);
            // A local mount with the same volume GUID name makes the request count as mounted on
            // this machine, so it is not tracked.
            _localMounts.Add(new Fake<ILocalMount>().Returns("get_MountedVolume", new VolumeName(@"\\?\Volume{9}\")).Object);
            service.AddRemoteMountItem(Request());
            Assert.Empty(service.GetRemoteMounts());
            // Neither of the requests that were not tracked raised an event.
            Assert.DoesNotContain("GenerateEvent", _events.Calls);
        }

        [Fact]
        public void DisconnectingAnUnknownRemoteMountFails()
        {
            // Disconnecting an id that was never added throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => CreateService().Disconnect(Guid.NewGuid()));
        }
    }
}
