using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// The settings of saving the Core state.
    /// </summary>
    public interface IPersistCoreStateService : IConfigurableService<PersistCoreStateServiceConfiguration>
    {
    }
}
