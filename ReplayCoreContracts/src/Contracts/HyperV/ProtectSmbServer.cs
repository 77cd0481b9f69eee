using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Protects the SMB servers that hold files of a virtual machine, where they are not protected yet.
    /// </summary>
    public delegate void ProtectSmbServer(AgentDescriptor agentDescriptor, StringCollection smbServers, AgentProtectionStorageConfiguration storageConfig);
}
