using System;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Shares folders of a Hyper-V host for the time of a check or export; disposing it removes the shares it made.
    /// </summary>
    public interface IHyperVRemoteLocationShare : IDisposable
    {
        /// <summary>
        /// Shares the host's local folder and returns its network path (\\host\share); throws
        /// <see cref="Replay.Common.Contracts.WmiApi.WmiShareException"/> when the folder can't be shared.
        /// </summary>
        string CreateNetworkShareForRemoteLocation(string localPath, bool readOnly);
    }
}
