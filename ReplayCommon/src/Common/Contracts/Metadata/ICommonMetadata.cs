using Replay.Common.Contracts.Metadata.Network;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// What the metadata of any machine (core or agent) tells about it.
    /// </summary>
    public interface ICommonMetadata
    {
        NetworkAdapterCollection NetworkAdapters { get; }

        IPAddressesCollection IPAddresses { get; }
    }
}
