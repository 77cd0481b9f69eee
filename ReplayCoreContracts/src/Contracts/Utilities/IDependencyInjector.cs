namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// Sets the external dependencies of an object created outside the container and runs its initialization method.
    /// </summary>
    public interface IDependencyInjector
    {
        void InitializeObject(object target);
    }
}
