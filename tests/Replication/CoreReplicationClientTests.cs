/*
 * Checks that CoreReplicationClient sends its calls through the IReplicationCommunication of a
 * Core client obtained from CoreClientFactory. CreateClient builds the factory, the Core client
 * and the replication channel with InterfaceFake. Each replication call is recorded in
 * _replicationCalls as the method name followed by its arguments, and factory calls go to
 * _factoryCalls. Replication methods answer from _replicationAnswers, so a test sets its answers
 * before creating the client and reads the records afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Client;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Cores;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.Cores;
using Replay.Core.Implementation.Replication;
using Replay.Core.Tests.Agents;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CoreReplicationClientTests
    {
        private static readonly Uri RemoteCore = new Uri("https://remote-core:8006/apprecovery/api/core/");

        /// <summary>
        /// These lists start empty for each test, since xUnit creates a new instance for every
        /// test.
        /// </summary>
        private readonly List<object[]> _replicationCalls = new List<object[]>();
        private readonly List<object[]> _factoryCalls = new List<object[]>();
        private readonly Dictionary<string, object> _replicationAnswers = new Dictionary<string, object>();

        [Fact]
        public void PairingRequestIsSentAndTheConnectionThenDropped()
        {
            var summary = new RemoteCoreSummaryInfo();
            _replicationAnswers["RequestPairing"] = summary;
            var request = new ReplicationPairingRequest();

            var result = CreateClient(null).RequestPairing(request);

            Assert.Same(summary, result);
            // The pairing request is followed by ResetConnection, so the connection is dropped
            // once pairing is sent.
            Assert.Equal(new[] { "RequestPairing", "ResetConnection" }, _replicationCalls.Select(x => (string)x[0]));
            Assert.Same(request, _replicationCalls[0][1]);
        }

        [Fact]
        public void DeletingThePairingSendsTheRecoveryPointsFlagAsText()
        {
            CreateClient(null).DeletePairing(true);

            var call = Assert.Single(_replicationCalls);
            Assert.Equal("DeletePairing", call[0]);
            // The flag reaches the channel as the text "True", which is what bool.ToString()
            // gives.
            Assert.Equal("True", call[1]);
        }

        [Fact]
        public void AMachineThePartnerDoesNotReplicateHasNoInfo()
        {
            var known = new ReplicatedAgentInfo { Id = Guid.NewGuid(), DisplayName = "server-1" };
            _replicationAnswers["GetReplicatedAgents"] = new List<ReplicatedAgentInfo> { known };
            var client = CreateClient(null);

            // The known id returns the same instance from the GetReplicatedAgents list, and an id
            // not in that list gives null.
            Assert.Same(known, client.GetAgentInfo(known.Id));
            Assert.Null(client.GetAgentInfo(Guid.NewGuid()));
        }

        [Fact]
        public void CommitPollGoesThroughTheCredentialsClientWhenCredentialsWereGiven()
        {
            _replicationAnswers["PokeVolumeImageCommittingProcess"] = new PokeVolumeImageCommittingProcessStatus { Status = true };
            var agentId = Guid.NewGuid();
            var jobId = Guid.NewGuid();
            var sessionId = Guid.NewGuid();

            var stillCommitting = CreateClient(new BaseCredentials { UserName = "admin", PasswordDecrypted = "secret" })
                .PokeVolumeImageCommittingProcess(agentId, jobId, sessionId);

            // An answer with Status true is returned as true, meaning the commit is still running.
            Assert.True(stillCommitting);
            var create = Assert.Single(_factoryCalls, x => (string)x[0] == "Create");
            // With credentials, the factory's Create gets three arguments, the third a
            // CoreCredentials carrying the given user name.
            Assert.Equal(3, create.Length);
            Assert.Equal("admin", ((CoreCredentials)create[2]).UserName);
            // The ids reach the channel as ToString text, in agent, job, session order.
            Assert.Equal(new object[] { "PokeVolumeImageCommittingProcess", agentId.ToString(), jobId.ToString(), sessionId.ToString() }, _replicationCalls.Single());
        }

        private CoreReplicationClient CreateClient(BaseCredentials credentials)
        {
            var replication = InterfaceFake.Create<IReplicationCommunication>(_replicationAnswers, _replicationCalls);
            var coreClient = InterfaceFake.Create<ICoreClient>(new Dictionary<string, object> { { "get_ReplicationCommunication", replication } });
            var factory = InterfaceFake.Create<Replay.Core.Implementation.Cores.ICoreClientFactory>(new Dictionary<string, object> { { "Create", coreClient } }, _factoryCalls);
            // CoreClientFactory is set by the object initializer after the constructor runs, so
            // the constructor cannot use it; the factory is first reached when a request is made.
            return new CoreReplicationClient(RemoteCore, credentials) { CoreClientFactory = factory };
        }
    }
}
