using Replay.Agent.Contracts.HyperV.RegistryCleaner;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Maintenance calls of the agent on a Hyper-V host.
    /// </summary>
    public interface IHyperVManagement
    {
        void CleanOrphanedRegistryKeys();
        HyperVOrphanedRegistryKeysCleanStatus GetRegistryCleanStatus();
    }
}
