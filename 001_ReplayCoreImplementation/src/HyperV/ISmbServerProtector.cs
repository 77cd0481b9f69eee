using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.HyperV
{
    /// <summary>
    /// A parent job that protects, as a child job, an SMB server holding files of the virtual
    /// machines its children protect.
    /// </summary>
    public interface ISmbServerProtector
    {
        void RunProtectSmbServerChildJob(AgentDescriptor agentDescriptor, string serverHost, AgentProtectionStorageConfiguration storageConfig);
    }
}
