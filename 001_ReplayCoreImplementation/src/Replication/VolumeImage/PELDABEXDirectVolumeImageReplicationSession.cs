/*
 * Runs a replication session in which a master's data packets are handed to a proxy server that
 * forwards them to the slave repository's host, and a temporary repository user is created for the
 * master to connect with. Initialize must run first: after base initialization it finds the slave
 * repository from the agent's protection configuration, builds the proxy server, creates the
 * temporary user and starts a one-second timer. The timer calls Tickle only while at least one
 * O3EDirectNegotiateData call is in progress, as tracked by an interlocked counter. The other
 * public methods call Tickle themselves and forward to the builder. Dispose releases the proxy,
 * stops the timer and waits for its callbacks, then deletes the temporary user.
 */
namespace Replay.Core.Implementation.Replication.VolumeImage
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;

    using Replay.Common.Containers.Contracts.Memory;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.VolumeImage;
    using Replay.Core.Implementation.O3E.Phantom;
    using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
    using Replay.Logging;

    /// <summary>
    /// Represents a replication session with master, slave and proxy connected in between
    /// </summary>
    public class O3EDirectVolumeImageReplicationSession : VolumeImageReplicationSessionBase, IO3EDirectVolumeImageReplicationSession
    {
        readonly IO3ESlaveConnectionFactory _slaveConnectionFactory;
        private readonly IMemoryAllocator _memoryAllocator;

        /// <summary>
        /// Created in Initialize with no start delay and a 1000 ms period; disposed in Dispose.
        /// </summary>
        Timer _tickleTimer;

        /// <summary>
        /// Built in Initialize from the slave repository's host address; every packet from the
        /// master goes through it.
        /// </summary>
        IO3ESlaveProxyServer _slaveProxyServer;

        /// <summary>
        /// Counts O3EDirectNegotiateData calls currently running; the timer reads it.
        /// </summary>
        int _negotiatingCurrently; // O3EDirectNegotiateData
            
        /// <summary>
        /// Temporary repository credentials handed out by GetRepositoryConnectionDescription; both
        /// are null whenever no temporary user exists.
        /// </summary>
        string _tempUser;
        string _tempPassword;

        bool _disposed;

        public O3EDirectVolumeImageReplicationSession(IAgentsProvider agentsProvider, IEncryptionKeyService encryptionKeyService, IRepositoriesProvider repositoriesProvider, IVolumeImageBuilderFactory volumeImageBuilderFactory, IO3ESlaveConnectionFactory slaveConnectionFactory, IMemoryAllocator memoryAllocator, Guid id, ReplicationMode replicationMode, StartVolumeImageReplicationSessionRequest request)
            : base(agentsProvider, encryptionKeyService, repositoriesProvider, volumeImageBuilderFactory, id, replicationMode, request)
        {
            _slaveConnectionFactory = slaveConnectionFactory;
            _memoryAllocator = memoryAllocator;
        }

        /// <summary>
        /// The cast holds because CreateVolumeImageBuilder returns the builder from
        /// CreateRawVolumeImageBuilderO3EDirectReplication; a builder of another type would raise
        /// InvalidCastException here.
        /// </summary>
        new protected IO3EDirectVolumeImageBuilder Builder
        {
            get
            {
                return (IO3EDirectVolumeImageBuilder)base.Builder;
            }
        }

        public override void Initialize()
        {
            // Base initialization runs first, because CreateTempUserForReplicationNeeds reads
            // Builder.Parameters.Repository.
            base.Initialize();

            var agent = AgentsProvider.AllKnownAgents[Request.AgentId];
            var slaveTargetConfiguration = agent.Configuration.OfProtection.Get().StorageConfiguration;
            IO3ERepository slaveTarget = (IO3ERepository)RepositoriesProvider.AllRepositories[slaveTargetConfiguration.RepositoryId];

            var proxyServerConfiguration = new O3ESlaveProxyServerConfiguration();
            // IPAddress.Parse throws FormatException unless the repository host name is a literal
            // IP address.
            _slaveProxyServer = new O3ESlaveProxyServer(System.Net.IPAddress.Parse(slaveTarget.RepositoryInfo.HostName), _slaveConnectionFactory, proxyServerConfiguration);

            CreateTempUserForReplicationNeeds();

            _tickleTimer = new Timer(_ =>
                {
                    // Interlocked.Add with 0 is an atomic read of the counter, so the timer thread
                    // sees increments from any negotiating thread.
                    if (Interlocked.Add(ref _negotiatingCurrently, 0) > 0)
                    {
                        Tickle();
                    }
                },
                null,
                0,
                (int)TimeSpan.FromSeconds(1).TotalMilliseconds);
        }

        public unsafe void O3EDirectNegotiateData(Stream requestFromMaster, Stream responseFromSlave)
        {
            // The increment is paired with the decrement in finally, so the count stays correct
            // even when the call throws and the timer stops ticking once no call is running.
            Interlocked.Increment(ref _negotiatingCurrently);
            try
            {
                using (var dataPacket = O3EDataPacketHelper.StreamToDataPacket(requestFromMaster, _memoryAllocator))
                {
                    _logger.Trace("Got data packet from master:\nConnection id: {0}\nOp-code {1}\nPayload length {2}\nServer type {3}",
                        dataPacket.PacketHeader->ConnectionId,
                        dataPacket.PacketHeader->MessageHeader.OpCode,
                        dataPacket.PacketHeader->MessageHeader.PayloadLength,
                        dataPacket.PacketHeader->ServerType);

                    // For a close request the connection is closed and nothing is written to
                    // responseFromSlave.
                    if (dataPacket.PacketHeader->CloseConnectionRequest)
                    {
                        _logger.Debug("Connection '{0}' of type '{1}' will be closed", dataPacket.PacketHeader->ConnectionId, dataPacket.PacketHeader->ServerType);

                        _slaveProxyServer.CloseConnection(dataPacket.PacketHeader->ConnectionId);

                        return;
                    }
                    
                    // The proxy may return no packet; in that case the response stream is left
                    // empty.
                    using (var responseDataPacket = _slaveProxyServer.HandleRemoteDataPacketAndGetResponse(dataPacket))
                    {
                        if (responseDataPacket != null)
                        {
                            _logger.Trace("Will send response packet to master:\nConnection id: {0}\nOp-code {1}\nPayload length {2}\nServer type {3}",
                                responseDataPacket.PacketHeader->ConnectionId,
                                responseDataPacket.PacketHeader->MessageHeader.OpCode,
                                responseDataPacket.PacketHeader->MessageHeader.PayloadLength,
                                responseDataPacket.PacketHeader->ServerType);

                            using (var resultStream = O3EDataPacketHelper.DataPacketToStream(responseDataPacket))
                            {
                                resultStream.CopyTo(responseFromSlave);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to negotiate O3E data");
                throw;
            }
            finally
            {
                Interlocked.Decrement(ref _negotiatingCurrently);
            }
        }

        public void SetSnapshotIndividualBitmap(Stream bitmap)
        {
            // Each builder call from the master is preceded by Tickle.
            Tickle();
            Builder.SetSnapshotIndividualBitmap(bitmap);
        }

        public void SetSnapshotFileScid(ulong scid)
        {
            Tickle();
            Builder.SetSnapshotFileScid(scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo()
        {
            Tickle();
            return Builder.GetRemoteSnapshotFileInfo();
        }

        public O3ERemoteConnectionDescription GetRepositoryConnectionDescription()
        {
            Tickle();
            var repository = (IO3ERepository)Builder.Parameters.Repository;
            // The master gets the temporary user's credentials, not a permanent account. The port
            // values are fixed constants here rather than read from configuration.
            var rac = new O3ERemoteConnectionDescription
            {
                LowLevelConfiguration = ((O3ERepositoryBasicConfiguration)repository.Configuration).LowLevelConfiguration,

                RemoteHost = repository.RepositoryInfo.HostName,
                
                RemoteUser = _tempUser,
                RemotePassword = _tempPassword,
                RemoteDevice = repository.RepositoryPath.DeviceName,
                RemoteStorageGroup = repository.RepositoryPath.StorageGroupName,

                RemoteO3EPort = 11000,
                RemoteOstPort = 10011,

                RemoteReplicationPort = 9920
            };

            return rac;
        }

        protected override IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters volumeImageBuilderParameters)
        {
            return VolumeImageBuilderFactory.CreateRawVolumeImageBuilderO3EDirectReplication(volumeImageBuilderParameters);
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed makes repeated disposal release resources only once, while base.Dispose is
            // still called every time.
            if (disposing)
            {
                if (!_disposed)
                {
                    if (_slaveProxyServer != null)
                    {
                        _slaveProxyServer.Dispose();
                        _slaveProxyServer = null;
                    }
                    if (_tickleTimer != null)
                    {
                        using (var timerEvent = new AutoResetEvent(false))
                        {
                            // Timer.Dispose(WaitHandle) signals the event after all queued
                            // callbacks have finished, so after WaitOne no Tickle from the timer
                            // can still be running.
                            _tickleTimer.Dispose(timerEvent);
                            timerEvent.WaitOne();
                            _tickleTimer = null;
                        }
                    }
                    DeleteTempUser();
                    _disposed = true;
                }
            }
            base.Dispose(disposing);
        }

        private void CreateTempUserForReplicationNeeds()
        {
            // The user name is "tempUser" followed by a non-negative random integer, so two
            // sessions may pick the same name; that case is retried once below.
            var random = new Random(DateTime.Now.Millisecond);
            _tempUser = string.Format(CultureInfo.InvariantCulture, "tempUser{0}", random.Next().ToString(CultureInfo.InvariantCulture));
            _tempPassword = CreateRandomPassword();
            try
            {
                _logger.Debug("Trying to create temporary RDA user '{0}' password '{1}' for replication session '{2}'", _tempUser, "********", Id);
                var repository = (IO3ERepositoryInternal)Builder.Parameters.Repository;
                try
                {
                    repository.Session.UserManagement.Add(_tempUser, _tempPassword);
                }
                catch(Common.O3E.Phantom.Contracts.O3EException O3EEx)
                {
                    // If we get exception because temp user already exists then will try to create new one second time (in case of random duplication)
                    if(O3EEx.ErrorCode == Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.EXCEPTION_USER_ALREADY_EXISTS)
                    {
                        // Only an already-exists error triggers the retry, with a fresh name and
                        // password; a second failure of Add propagates.
                        _tempUser = string.Format(CultureInfo.InvariantCulture, "tempUser{0}", random.Next().ToString(CultureInfo.InvariantCulture));
                        _tempPassword = CreateRandomPassword();
                        repository.Session.UserManagement.Add(_tempUser, _tempPassword);
                    }
                    else
                    {
                        throw;
                    }
                }
                // The marker file is written only after the user was added; DeleteTempUser removes
                // it after removing the user.
                repository.CreateTempUserMarkerFile(_tempUser);
                _logger.Debug("Created temporary RDA user '{0}' password '{1}' for replication session '{2}'", _tempUser, "********", Id);
            }
            catch
            {
                // Need to clean up because otherwise Dispose will not get called
                _tempUser = null;
                _tempPassword = null;
                throw;
            }
        }

        /// <summary>
        /// Masking with int.MaxValue clears the sign bit, so the password is the decimal text of a
        /// value from 0 to 2147483647, at most 10 digits.
        /// </summary>
        private static string CreateRandomPassword()
        {
            var bytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }
            return (BitConverter.ToInt32(bytes, 0) & int.MaxValue).ToString(CultureInfo.InvariantCulture);
        }

        private void DeleteTempUser()
        {
            // When no temporary user exists this does nothing, and it nulls the fields afterwards,
            // so a second call also does nothing.
            if (_tempUser != null)
            {
                var repository = (IO3ERepositoryInternal)Builder.Parameters.Repository;
                repository.Session.UserManagement.Remove(_tempUser);
                repository.DeleteTempUserMarkerFile(_tempUser);
                _tempUser = null;
                _tempPassword = null;
            }
        }

        static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
