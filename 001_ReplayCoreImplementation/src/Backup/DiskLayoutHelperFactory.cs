/*
 * Picks the layout helper from the location's type, signing in to a network share before making a
 * folder helper for it. CreateRetried wraps Create in at most three attempts, with a cancellable
 * wait between them.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Cloud;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// Makes the layout helper of a location: a cloud helper for a cloud location, a folder helper
    /// for a local or network one, after signing in to the network share.
    /// </summary>
    public class DiskLayoutHelperFactory : IDiskLayoutHelperFactory
    {
        /// <summary>
        /// How often CreateRetried tries to reach a location.
        /// </summary>
        public const int MaxAttempts = 3;

        /// <summary>
        /// The wait between attempts. Three attempts mean at most two waits, 20 seconds in all.
        /// </summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly INetworkShareMapper _networkShareMapper;

        public DiskLayoutHelperFactory(ICloudProviderFactory cloudProviderFactory, INetworkShareMapper networkShareMapper)
        {
            _cloudProviderFactory = cloudProviderFactory;
            _networkShareMapper = networkShareMapper;
        }

        public IDiskLayoutHelper Create(BackupLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            var cloudLocation = location as CloudBackupLocation;
            if (cloudLocation != null)
            {
                // A null cloud path becomes the empty string.
                return new CloudDiskLayoutHelper(cloudLocation.ContainerName, cloudLocation.Path ?? string.Empty, _cloudProviderFactory.Create(cloudLocation));
            }

            var networkLocation = location as NetworkBackupLocation;
            // Credentials are used only when the mapper reports the path as a network path; a
            // network location with a local path gets no sign-in.
            if (networkLocation != null && _networkShareMapper.IsNetworkPath(networkLocation.Path))
            {
                _networkShareMapper.AuthenticateNetworkPath(networkLocation.Path, networkLocation.UserName, networkLocation.Password);
            }

            // Any location that is not a cloud location, including a network location after
            // sign-in, gets a plain folder helper on its path.
            return new DiskLayoutHelper(location.Path);
        }

        public IDiskLayoutHelper CreateRetried(BackupLocation location, CancellationToken cancellationToken)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return Create(location);
                }
                catch (IOException e)
                {
                    // Only IOException is retried, and any other exception leaves at once. On the
                    // third failure the IOException is rethrown with its original stack.
                    if (attempt >= MaxAttempts)
                    {
                        throw;
                    }

                    Logger.Warn("Location '{0}' cannot be reached ({1}); trying again in {2}", location.Path, e.Message, RetryDelay);
                    // WaitOne returns true only when the token is cancelled during the delay. That
                    // case throws OperationCanceledException instead of trying again; otherwise
                    // the full delay passes before the next attempt.
                    if (cancellationToken.WaitHandle.WaitOne(RetryDelay))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
        }
    }
}
