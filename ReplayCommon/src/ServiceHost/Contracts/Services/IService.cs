using System;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// A service of the program, started by the host once its dependencies are.
    /// </summary>
    public interface IService : IDisposable
    {
        void Initialize();
    }
}
