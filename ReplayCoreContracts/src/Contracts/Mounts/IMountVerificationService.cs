namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Mounts;

    /// <summary>
    /// Tells whether volume images can be mounted, taking the mounts on the Core and on other machines into account.
    /// </summary>
    public interface IMountVerificationService
    {
        void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds);
    }
}
