/*
 * SendIt runs the whole transfer in a fixed order: lock and mount the image, start the proxy and
 * attach its two event handlers, open the proxy's ports, connect to the target through those
 * ports, create the target snapshot file, copy the allocated blocks, then send the block bitmap
 * and the file's Scid. The two handlers relay packets and closes while the copy runs, and they
 * read the cancellation token that SendIt stores in a field. Ports are closed and handlers
 * detached in finally blocks, and the using blocks release proxy, mount and lock in that order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.Firewall;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Sends a volume image when both Cores keep it in O3E repositories: the data goes from the local snapshot file
    /// straight into a snapshot file of the target repository. The O3E traffic to the target's O3E server goes through
    /// a master proxy server here (its ports opened in the firewall while the image is sent); each packet is relayed
    /// to the target Core in the replication session, whose slave proxy hands it to its O3E server and returns the
    /// reply. When the data is in, the target is told the snapshot file's id and the blocks it holds.
    /// </summary>
    public class VolumeImageSenderDirectO3E : VolumeImageSenderBase
    {
        /// <summary>
        /// Largest extent copied at once; the buffer holds this many blocks, so with 4096-byte
        /// blocks it is 4096 × 128 = 524288 bytes.
        /// </summary>
        private const int MaxExtentBlocks = 128;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly O3EMasterProxyServerConfiguration _proxyServerConfiguration;
        private readonly IO3EMasterConnectionFactory _masterConnectionFactory;
        private readonly IO3ERemoteConnectionFactory _remoteConnectionFactory;
        private readonly IFirewallManagement _firewallManagement;
        private readonly IMemoryAllocator _memoryAllocator;
        private readonly SpeedLimiter _speedLimiter;
        /// <summary>
        /// Times each extent's read, throttle and write; its Rate goes into every progress report.
        /// </summary>
        private readonly MultithreadTaskRateCalculator _rateCalculator = new MultithreadTaskRateCalculator();

        /// <summary>
        /// Set by SendIt before anything starts; CopyBlocks and both event handlers, which get no
        /// token of their own, read it.
        /// </summary>
        private CancellationToken _cancellationToken;

        public VolumeImageSenderDirectO3E(VolumeImageSenderRequest request, O3EMasterProxyServerConfiguration proxyServerConfiguration,
            IO3EMasterConnectionFactory masterConnectionFactory, IO3ERemoteConnectionFactory remoteConnectionFactory,
            IFirewallManagement firewallManagement, IMemoryAllocator memoryAllocator)
            : base(request)
        {
            _proxyServerConfiguration = proxyServerConfiguration;
            _masterConnectionFactory = masterConnectionFactory;
            _remoteConnectionFactory = remoteConnectionFactory;
            _firewallManagement = firewallManagement;
            _memoryAllocator = memoryAllocator;
            // Built once per sender from MaxTransferSpeed and used by CopyBlocks to pace the copy.
            _speedLimiter = new SpeedLimiter(request.MaxTransferSpeed);
        }

        public override void SendIt(CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback)
        {
            _cancellationToken = cancellationToken;
            // The session id makes the rule name differ per session, so ClosePorts removes only
            // this send's rule.
            var firewallRuleName = string.Format(CultureInfo.InvariantCulture, "O3E direct replication {0}", Request.SessionId);

            // The lock and the raw read-only mount last for the whole send, including the bitmap
            // and Scid calls at the end.
            using (Request.VolumeImage.LockImage(VolumeImageLockPurposeFlags.Read | VolumeImageLockPurposeFlags.Transfer))
            using (var mount = Request.VolumeImage.MountReadOnlyRaw())
            using (var proxyServer = new O3EMasterProxyServer(_proxyServerConfiguration, _masterConnectionFactory))
            {
                // Fails with InvalidOperationException before the proxy starts when the image has
                // no O3E snapshot.
                var localSnapshot = GetLocalSnapshotDataFile();
                // Both calls ask the target Core, for this job and session, how to reach its
                // repository and where the snapshot file goes.
                var description = Request.RemoteReplicatedSlaveAgent.GetRemoteAgentRepositoryConnectionDescription(Request.JobId, Request.SessionId);
                var remoteFileInfo = Request.RemoteReplicatedSlaveAgent.GetRemoteSnapshotFileInfo(Request.JobId, Request.SessionId);

                // Attached before Start, so the relay is in place for any packet the proxy raises
                // once it runs.
                proxyServer.NewDataPacketHasCame += OnNewDataPacketHasCame;
                proxyServer.ConnectionHasBeenClosed += OnConnectionHasBeenClosed;
                try
                {
                    proxyServer.Start();
                    // The ports are read from the proxy after Start and used both for the firewall
                    // rule and for the proxied description below.
                    var configuration = proxyServer.Configuration;
                    _firewallManagement.OpenPorts(firewallRuleName, new[] { configuration.OstPort, configuration.O3EPort, configuration.ReplicationPort });
                    try
                    {
                        // The target's O3E server is reached through the proxy's ports on this machine.
                        var proxiedDescription = new O3ERemoteConnectionDescription
                        {
                            LowLevelConfiguration = description.LowLevelConfiguration,
                            RemoteHost = Dns.GetHostName(),
                            RemoteUser = description.RemoteUser,
                            RemotePassword = description.RemotePassword,
                            RemoteDevice = description.RemoteDevice,
                            RemoteStorageGroup = description.RemoteStorageGroup,
                            RemoteO3EPort = configuration.O3EPort,
                            RemoteOstPort = configuration.OstPort,
                            RemoteReplicationPort = configuration.ReplicationPort
                        };

                        // The local image's repository id goes with the proxied description; the
                        // connection is disposed before the ports are closed.
                        using (var remoteConnection = _remoteConnectionFactory.Create(proxiedDescription, Request.VolumeImage.RepositoryInfo.Id))
                        {
                            // The same allocated-block bitmap drives the copy and is later sent to
                            // the target, so the target learns exactly the blocks that were
                            // written.
                            var allocatedBlocks = mount.GetAllocatedBlocks();
                            // Throws when a file of that name already exists, so an existing
                            // target file is never overwritten.
                            var remoteFile = CreateRemoteSnapshotFile(remoteConnection, remoteFileInfo);

                            CopyBlocks(localSnapshot, remoteFile, allocatedBlocks, progressCallback);

                            // Reached only when CopyBlocks returns; a cancelled or failed copy
                            // sends neither the bitmap nor the Scid.
                            Request.RemoteReplicatedSlaveAgent.SendSnapshotIndividualBitmap(Request.JobId, Request.SessionId, allocatedBlocks, cancellationToken);
                            Request.RemoteReplicatedSlaveAgent.SendRemoteSnapshotFileScid(Request.JobId, Request.SessionId, remoteFile.Scid);
                        }
                    }
                    finally
                    {
                        // Runs whether the copy succeeds or throws.
                        _firewallManagement.ClosePorts(firewallRuleName);
                    }
                }
                finally
                {
                    // Detached in finally so the proxy, disposed right after, no longer calls into
                    // this sender.
                    proxyServer.NewDataPacketHasCame -= OnNewDataPacketHasCame;
                    proxyServer.ConnectionHasBeenClosed -= OnConnectionHasBeenClosed;
                }
            }
        }

        private IO3ESnapshotDataFile GetLocalSnapshotDataFile()
        {
            // Both casts use as, so an image of another kind gives null and ends in the exception
            // below rather than an InvalidCastException.
            var volumeImage = Request.VolumeImage as IVolumeImageInternal;
            var snapshot = volumeImage == null ? null : volumeImage.VolumeSnapshot as IO3EVolumeSnapshotInternal;
            if (snapshot == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Volume image '{0}' is not kept in an O3E repository and can't be sent directly", Request.VolumeImage.Id));
            }
            return snapshot.SnapshotDataFile;
        }

        private static IO3ESnapshotDataFile CreateRemoteSnapshotFile(IO3ERemoteConnection remoteConnection, O3ERemoteSnapshotFileInfo remoteFileInfo)
        {
            var fullPath = remoteFileInfo.FullPath;
            // Splits at the last '/' or '\': "a/b/img" gives directory "a/b" and name "img"; "img"
            // (separator -1) and "/img" (separator 0) give an empty directory and name "img".
            var separator = fullPath.LastIndexOfAny(new[] { '/', '\\' });
            var directoryPath = separator > 0 ? fullPath.Substring(0, separator) : string.Empty;
            var fileName = fullPath.Substring(separator + 1);

            var device = remoteConnection.ConnectionDetails.Item3;
            var directory = device.OpenDirectory(directoryPath, true);
            if (directory.ContainsFile(fileName))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The snapshot file '{0}' already exists in the target repository", fullPath));
            }
            return directory.CreateSnapshotFile(fileName, remoteFileInfo.OpenInfo);
        }

        private void CopyBlocks(IO3ESnapshotDataFile source, IO3ESnapshotDataFile target, IBitmap blocks,
            Action<ulong, ulong, double> progressCallback)
        {
            ulong sentBytes = 0;
            // Offsets and lengths are in bytes: a block index times this block size.
            var blockSize = (ulong)blocks.BlockSize;
            var buffer = new byte[blockSize * MaxExtentBlocks];

            using (var reader = source.StartReading())
            using (var writer = target.StartWritingSpecialSnapshot(ReadPriority.None))
            {
                // EnumerateExtents is asked for runs of at most MaxExtentBlocks blocks, the size
                // the buffer was made for.
                foreach (var extent in blocks.EnumerateExtents(MaxExtentBlocks))
                {
                    // Cancellation is checked once per extent, so a cancel takes effect before the
                    // next read.
                    _cancellationToken.ThrowIfCancellationRequested();

                    var offset = extent.Index * blockSize;
                    // An extent starting at or beyond the file's DataSize ends the loop; extents
                    // after it are not visited.
                    if (offset >= source.DataSize)
                        break;
                    // The last extent is cut at the file end: with 4096-byte blocks, index 10,
                    // length 3 and DataSize 50000, offset is 40960 and length is min(12288, 9040)
                    // = 9040.
                    var length = Math.Min(extent.Length * blockSize, source.DataSize - offset);

                    var observation = _rateCalculator.StartObservation();
                    var read = reader.Read(buffer, offset, length);
                    // A short read throws instead of writing a partly filled buffer to the target.
                    if (read != length)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "Read {0} bytes at offset {1} of the snapshot file '{2}' instead of {3}", read, offset, source.FullPath, length));
                    }
                    // Writing to Stream.Null only spends the limiter's time budget; the bytes
                    // themselves go to the target through writer.Write.
                    _speedLimiter.Write(Stream.Null, buffer, 0, (int)length);
                    // Written at the same offset it was read from, so the target file keeps the
                    // source layout.
                    writer.Write(offset, length, buffer);
                    _rateCalculator.FinishObservation(observation, length);

                    sentBytes += length;
                    // Reports the running total of bytes, zero for the second value, and the
                    // current rate.
                    progressCallback(sentBytes, 0, _rateCalculator.Rate);
                }
                // Flushed once after the last extent and before the writer is disposed.
                writer.Flush();
            }

            _logger.Debug("Sent {0} bytes of volume image '{1}' directly to the target repository in session '{2}'",
                sentBytes, Request.VolumeImage.DisplayName, Request.SessionId);
        }

        /// <summary>
        /// Relays a request of the O3E client through the proxy to the target Core, and the target's reply back.
        /// </summary>
        private void OnNewDataPacketHasCame(object sender, O3EConnectionEventArgs e)
        {
            // The sender is the proxy that raised the event, and the reply goes back to that same
            // proxy.
            var proxyServer = (IO3EMasterProxyServer)sender;
            using (var requestStream = O3EDataPacketHelper.DataPacketToStream(e.DataPacket))
            using (var response = Request.RemoteReplicatedSlaveAgent.O3EDirectNegotiateData(Request.CoreReplicationClient,
                Request.JobId, Request.SessionId, requestStream, _cancellationToken))
            {
                // The whole reply is read into memory; an empty reply hands nothing back to the
                // proxy.
                var responseBytes = response.Content.ReadAsByteArray();
                if (responseBytes.Length > 0)
                {
                    using (var responseStream = new MemoryStream(responseBytes, false))
                    {
                        proxyServer.HandleRemoteDataPacket(responseStream);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the target Core to close its side of a proxied connection that closed here.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failed close must not break the sending")]
        private unsafe void OnConnectionHasBeenClosed(object sender, O3EConnectionEventArgs e)
        {
            // Any failure is only logged as a warning and does not leave this handler.
            try
            {
                // A default header with no payload; its fields are set through the PacketHeader
                // pointer, which is why the method is unsafe.
                var header = new RpcMessageHeader();
                using (var closePacket = new O3EDataPacket(ref header, 0, _memoryAllocator))
                {
                    closePacket.PacketHeader->ConnectionId = e.Connection.Id;
                    closePacket.PacketHeader->ServerType = e.Connection.ServerType;
                    closePacket.PacketHeader->CloseConnectionRequest = true;

                    // The reply is disposed unread; only the request matters for a close.
                    using (var requestStream = O3EDataPacketHelper.DataPacketToStream(closePacket))
                    using (Request.RemoteReplicatedSlaveAgent.O3EDirectNegotiateData(Request.CoreReplicationClient,
                        Request.JobId, Request.SessionId, requestStream, _cancellationToken))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Failed to close the target side of connection '{0}' in session '{1}'", e.Connection.Id, Request.SessionId);
            }
        }
    }
}
