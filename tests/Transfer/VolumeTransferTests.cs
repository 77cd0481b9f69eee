/*
 * Tests for the volume block transfer: reading blocks over the data port, the handshake that opens
 * it, and the checks made before a transfer starts. FakeDataPort is an in-process loopback
 * listener that plays the agent's side of the port. It sends a fixed challenge, reads back a
 * length-prefixed user name and response, and writes one accept byte. Only when it accepts does it
 * pass the streams to a test's callback. The other two tests build agent metadata or a block
 * bitmap in memory and call the validator or the request generator directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Implementation.Authentication;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Metadata;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.Transfer.Validation.Implementation;
using Replay.Logging;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Reading a volume's blocks from the agent's block data port, and the checks of a transfer request.
    /// </summary>
    public class VolumeTransferTests
    {
        [Fact]
        public void BlocksAreReadFromTheAgentsDataPortAfterTheDigestHandshake()
        {
            // Two blocks of 8192 bytes, to match the BlockLength of 2 in the request. The fixed
            // seed makes the data the same on every run.
            var data = new byte[2 * 8192];
            new Random(5).NextBytes(data);
            // These are set by the serve callback on the listener's task. They are read after
            // ReadDataExactly returns, and by then the server has already passed the reads that
            // set them.
            string requestedVolume = null;
            ulong requestedOffset = 0;
            uint requestedLength = 0;
            using (var agent = new FakeDataPort(accept: true, serve: (reader, writer) =>
            {
                // The request frame as the fake decodes it: a length-prefixed UTF-8 volume name, a
                // 64-bit block offset, then a 32-bit block count.
                requestedVolume = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                requestedOffset = reader.ReadUInt64();
                requestedLength = reader.ReadUInt32();
                // The reply order matches the client reads below. ReadResponsePreamble takes the
                // success byte and the 16384 length, ReadDataHash takes the four-byte
                // length-prefixed hash, and ReadDataExactly takes the data.
                writer.Write((byte)1);
                writer.Write((uint)data.Length);
                writer.Write(4);
                writer.Write(new byte[] { 1, 2, 3, 4 });
                writer.Write(data);
            }))
            using (var connection = new VolumeTransferDataConnection(new DigestAuthenticatorClient("transfer", "key"), "127.0.0.1", agent.Port, CancellationToken.None))
            {
                // Initialize runs the digest handshake. It has to come before SendRequest, because
                // the fake reads the user name and response before anything else.
                connection.Initialize();
                connection.SendRequest(new TransferDataIORequest { VolumeName = new VolumeName("\\\\?\\Volume{7}\\"), BlockOffset = 40, BlockLength = 2 });
                bool success;
                uint length;
                connection.ReadResponsePreamble(out success, out length);
                var hash = connection.ReadDataHash();
                var read = new byte[length];
                connection.ReadDataExactly(read, 0, (int)length);

                Assert.True(success);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, hash);
                Assert.Equal(data, read);
                Assert.Equal("\\\\?\\Volume{7}\\", requestedVolume);
                Assert.Equal(40UL, requestedOffset);
                Assert.Equal(2u, requestedLength);
                Assert.Equal("transfer", agent.UserName);
                // The expected response comes from a second client with the same user and key on
                // the same fixed challenge. The assertion therefore relies on the response being
                // the same for a given challenge.
                Assert.Equal(new DigestAuthenticatorClient("transfer", "key").CreateResponse(FakeDataPort.Challenge), agent.Response);
            }
        }

        [Fact]
        public void AnAgentThatRefusesTheCredentialsStopsTheConnection()
        {
            // With accept false, the fake writes 0 after reading the credentials and never calls
            // serve.
            using (var agent = new FakeDataPort(accept: false, serve: (reader, writer) => { }))
            using (var connection = new VolumeTransferDataConnection(new DigestAuthenticatorClient("transfer", "wrong"), "127.0.0.1", agent.Port, CancellationToken.None))
            {
                // The refusal byte makes Initialize throw instead of returning.
                Assert.Throws<UnauthorizedAccessException>(() => connection.Initialize());
            }
        }

        [Fact]
        public void AnOracleDatabaseInBackupModeOnARequestedVolumeStopsTheTransfer()
        {
            // The data file below sits under the D:\ mount point, which ties the Oracle database
            // to this volume.
            var volume = new Volume { Name = new VolumeName("\\\\?\\Volume{1}\\", "D:"), MountPoints = new List<string> { "D:\\" } };
            var metadata = new AgentMetadata { IsOracleServerInstalled = true, OracleMetadata = new OracleMetadata() };
            metadata.Volumes.Add(volume);
            // The database is in backup mode and owns a data file on the requested volume. This is
            // the case the validator must reject.
            var instance = new OracleInstance { Name = "ORCL", Database = new OracleDatabase { DatabaseName = "SALES", IsInBackupMode = true } };
            instance.Database.DataFiles.Add(new OracleDataFile { Path = "D:\\oradata\\sales01.dbf" });
            var home = new OracleHome { Path = "C:\\oracle" };
            home.Instances.Add(instance);
            metadata.OracleMetadata.Homes.Add(home);
            var summary = new AgentSummaryMetadata { Volumes = new VolumesCollection { volume } };

            var agentId = Guid.NewGuid();
            // The fake agent answers its Id, summary and cached metadata. The provider exposes it
            // so the validator can find it by the request's agent id.
            var agent = new Fake<IProtectedAgent>()
                .Returns("get_Id", agentId)
                .Returns("GetSummaryMetadata", summary)
                .Returns("GetCachedMetadata", metadata);
            var agents = new AgentsDictionary<IProtectedAgent>();
            agents.Add(agent.Object);
            var provider = new Fake<IAgentsProvider>().Returns("get_ProtectedAgents", agents);
            var request = new TransferRequest(agentId, new VolumeNameCollection { volume.Name });
            var validator = new ProtectedAgentTransferValidator(request, provider.Object, new CoreCommonMetadataService(), new Fake<IEventGenerator>().Object, CancellationToken.None);

            Assert.Throws<ArgumentException>(() => validator.Validate());

            // The same OracleDatabase object is referenced from the metadata, so clearing the flag
            // lets the same validator pass. The backup-mode flag alone decided the outcome.
            instance.Database.IsInBackupMode = false;
            validator.Validate();
        }

        [Fact]
        public void APackageReportedCorruptedAfterTheReadQueueIsClosedFailsItsReader()
        {
            // A 16-block bitmap with only block 3 set, so the generator queues a single request.
            var blocks = new Bitmap(16UL);
            blocks.SetAt(3, true);
            var queue = new BlockingCollection<TransferDataIORequest>();
            var performanceLogger = new Fake<IPerformanceLogger>().Returns("CreateCounter", new Fake<IPerformanceCounter>().Object);
            var request = new VolumeTransferJobRequest { TransferParameters = new TransferParameters { TransferConfiguration = new AgentTransferConfiguration() }, IsBaseImage = true };
            var generator = new VolumeDataIORequestGeneratorService();

            // Waiting on the returned task makes the generator finish. By then it has completed
            // adding to the queue, as the next assertion checks.
            generator.StartGeneratingRequests(request, blocks, CancellationToken.None, queue, performanceLogger.Object).Wait();

            Assert.True(queue.IsAddingCompleted);
            // The one queued request is reported corrupted after the queue has stopped taking
            // additions, and the handler throws.
            Assert.Throws<CorruptTransferPackageException>(() => generator.PackageCorruptedHandler(queue.Take()));
        }

        /// <summary>
        /// The agent's side of the block data port, for one connection.
        /// </summary>
        private sealed class FakeDataPort : IDisposable
        {
            /// <summary>
            /// A fixed challenge, so the test can compute the expected response.
            /// </summary>
            public static readonly byte[] Challenge = { 9, 8, 7, 6 };

            /// <summary>
            /// Port 0 lets the system pick a free port; Port reads it back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task _task;

            public FakeDataPort(bool accept, Action<BinaryReader, BinaryWriter> serve)
            {
                _listener.Start();
                // One connection is served on a background task, so the constructor returns as
                // soon as the listener is up.
                _task = Task.Run(() =>
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var reader = new BinaryReader(client.GetStream()))
                    using (var writer = new BinaryWriter(client.GetStream()))
                    {
                        writer.Write(Challenge.Length);
                        writer.Write(Challenge);
                        UserName = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                        Response = reader.ReadBytes(reader.ReadInt32());
                        writer.Write((byte)(accept ? 1 : 0));
                        if (accept)
                        {
                            serve(reader, writer);
                        }

                        // Flushing before the streams close makes sure the client receives every
                        // byte written.
                        writer.Flush();
                    }
                });
            }

            public ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

            public string UserName { get; private set; }

            public byte[] Response { get; private set; }

            public void Dispose()
            {
                // Dispose waits at most ten seconds for the server task, then stops the listener.
                // A timeout does not throw, because Wait only returns false.
                _task.Wait(TimeSpan.FromSeconds(10));
                _listener.Stop();
            }
        }
    }
}
