/*
 * Opens a remote O3E connection from a description. Credentials are built from the description's
 * host, OST port, user and password. A session is created, the named storage group is opened, and
 * then the device is opened through the internal storage-group interface with an empty locking
 * policy. All three are handed to one O3ERemoteConnection, which disposes them in reverse order.
 * If a step throws, the storage group and session that were already opened are disposed before the
 * exception is rethrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Logs on to the remote O3E server that a connection description names (a replication session, with the
    /// temporary user the remote side made for it) and opens the storage group and device of the remote repository.
    /// </summary>
    public class O3ERemoteConnectionFactory : IO3ERemoteConnectionFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IO3ESessionFactory _sessionFactory;

        public O3ERemoteConnectionFactory(IO3ESessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The connection owns them")]
        public IO3ERemoteConnection Create(O3ERemoteConnectionDescription remoteConnectionDescription, Guid sourceRepositoryId)
        {
            if (remoteConnectionDescription == null)
                throw new ArgumentNullException("remoteConnectionDescription");

            _logger.Debug("Opening remote O3E connection to '{0}' (storage group '{1}', device '{2}') for source repository '{3}'",
                remoteConnectionDescription.RemoteHost, remoteConnectionDescription.RemoteStorageGroup,
                remoteConnectionDescription.RemoteDevice, sourceRepositoryId);

            var credentials = new O3ECredentials
            {
                Host = remoteConnectionDescription.RemoteHost,
                OstPort = (int)remoteConnectionDescription.RemoteOstPort,
                User = remoteConnectionDescription.RemoteUser,
                Password = remoteConnectionDescription.RemotePassword
            };

            // These are declared outside the try so the catch can dispose whatever was opened
            // before the failure; null means that step was not reached.
            IO3ESession session = null;
            IO3EStorageGroup storageGroup = null;
            try
            {
                session = _sessionFactory.Create(credentials, new O3ELibraryConfiguration(), true);
                storageGroup = session.OpenStorageGroup(remoteConnectionDescription.RemoteStorageGroup);
                // If the storage group does not implement IO3EStorageGroupInternal, this cast
                // throws InvalidCastException, which the catch below handles like any other
                // failure.
                var device = ((IO3EStorageGroupInternal)storageGroup).OpenDevice(remoteConnectionDescription.RemoteDevice, new EmptyLockingPolicy());
                return new O3ERemoteConnection(session, storageGroup, device);
            }
            catch (Exception)
            {
                // Disposal runs in reverse order of opening: the storage group first, then the
                // session it was opened from.
                if (storageGroup != null)
                    storageGroup.Dispose();
                if (session != null)
                    session.Dispose();
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }
    }
}
