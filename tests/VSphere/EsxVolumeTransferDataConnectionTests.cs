/*
 * Tests the data connection that serves block transfer requests by reading sectors from an ESX
 * volume reader and writer. The faked volume holds 40 sectors and records each Read without
 * filling any data. A request is sent first, and its response preamble gives success and the byte
 * length. ReadDataExactly then performs the read into the caller's buffer. Disposing the
 * connection disposes the volume.
 */
using System;
using System.Collections.Generic;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.VSphere;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Core.Implementation.VSphere.Transfer;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class EsxVolumeTransferDataConnectionTests
    {
        private readonly Fake<IEsxVolumeReaderWriter> _volume = new Fake<IEsxVolumeReaderWriter>();
        /// <summary>
        /// Each entry holds the first sector, the sector count, and the offset and length of the
        /// buffer the read wrote into.
        /// </summary>
        private readonly List<Tuple<ulong, ulong, uint, uint>> _reads = new List<Tuple<ulong, ulong, uint, uint>>();

        public EsxVolumeTransferDataConnectionTests()
        {
            _volume.Returns("get_TotalSectorCapacity", 40UL).On("Read", args =>
            {
                var buffer = (IBuffer<byte>)args[2];
                _reads.Add(Tuple.Create((ulong)args[0], (ulong)args[1], buffer.StartingOffset, buffer.Length));
                return null;
            });
        }

        private EsxVolumeTransferDataConnection Connect()
        {
            var client = new Fake<IEsxVirtualMachineAgentClientInternal>().Returns("CreateVolumeReaderWriter", _volume.Object);
            var agent = new Fake<IProtectedAgent>().Returns("GetAgentClient", client.Object);
            var request = new VolumeTransferJobRequest
            {
                TransferParameters = new TransferParameters { Agent = agent.Object },
                VolumeName = new VolumeName("\\\\?\\Volume{00000000-0000-0000-0000-000000000001}\\", "C:"),
            };

            var connection = new EsxVolumeTransferDataConnection(request, System.Threading.CancellationToken.None);
            // Each test starts from an initialized connection.
            connection.Initialize();
            return connection;
        }

        [Fact]
        public void ARequestIsReadFromTheVolumeSectorsAndTrimmedAtItsEnd()
        {
            using (var connection = Connect())
            {
                // As the expected read shows, a block here is 16 sectors, so block 2 starts at
                // sector 32; two blocks would run to sector 64, but the volume ends at 40, so only
                // 8 sectors, 4096 bytes, are read.
                connection.SendRequest(new TransferDataIORequest { BlockOffset = 2, BlockLength = 2 });
                connection.ReadResponsePreamble(out var success, out var length);
                var buffer = new byte[100 + length];
                // The data goes to offset 100 of the buffer, which is why the recorded read
                // carries offset 100 and the announced length.
                connection.ReadDataExactly(buffer, 100, (int)length);

                Assert.True(success);
                Assert.Equal(8u * 512, length);
                Assert.Equal(Tuple.Create(32UL, 8UL, 100u, (uint)length), Assert.Single(_reads));
            }
        }

        [Fact]
        public void AReadOfAnotherLengthThanAnnouncedIsRefused()
        {
            using (var connection = Connect())
            {
                connection.SendRequest(new TransferDataIORequest { BlockOffset = 0, BlockLength = 1 });
                connection.ReadResponsePreamble(out _, out var length);

                // Block 0 announces 16 sectors; asking for 512 bytes fewer throws before the
                // volume is read at all.
                Assert.Throws<NotImplementedException>(() => connection.ReadDataExactly(new byte[length], 0, (int)length - 512));
                Assert.Empty(_reads);
            }
        }

        [Fact]
        public void ADisposedConnectionClosesTheVolumeAndTakesNoMoreRequests()
        {
            var connection = Connect();
            connection.Dispose();

            Assert.Contains("Dispose", _volume.Calls);
            // After Dispose the volume has been disposed, and any further request throws
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => connection.SendRequest(new TransferDataIORequest()));
        }
    }
}
