using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public interface IHyperVWmiConnectionFactory
    {
        /// <param name="version">The version to use; Unknown finds out the host's.</param>
        IHyperVWmiConnection Create(string hostName, string userName, string password, HyperVVersion version);
    }
}
