/*
 * Declares the internal replay engine service, extending the public service with configuration and
 * backup support. It adds a minimum async I/O length, socket configuration, a per-principal volume
 * mount check and an ephemeral-account disposal notification.
 */
using System.Security.Principal;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Common.Contracts.Sockets;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.ReplayEngine
{
    public interface IReplayEngineServiceInternal : IReplayEngineService,
        IConfigurableService<ReplayEngineConfiguration>,
        IBackupableService
    {
        uint MinimumAsyncIOLength { get; }
        void ConfigureSocket(ISocket socket);
        bool CanUserMountVolume(IPrincipal authenticatedUser, IVolumeImage volumeImage);

        void EphemeralAccountDisposed(IReplayEngineEphemeralAccount ephemeralAccount);
    }
}
