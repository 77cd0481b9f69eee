using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A repository kept by an O3E server (O3E or O3EPhantom): it can be checked for liveness and
    /// reanimated after its server crashed.
    /// </summary>
    public interface IOcarinaRepository : IRepository
    {
        bool CanLoadSnapshotsFromFastCache { get; set; }

        void Reanimate();

        void Reanimate(IList<IVolumeImage> imagesInMemory, bool willRunMaintenance);

        void VerifyRepositoryAlive();
    }
}
