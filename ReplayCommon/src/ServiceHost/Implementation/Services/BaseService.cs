using System;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// The base of the program's services: the host initializes each once its dependencies are,
    /// and disposes them in the reverse order when it stops.
    /// </summary>
    public abstract class BaseService : IService
    {
        public bool IsInitialized { get; private set; }

        public virtual void Initialize()
        {
            IsInitialized = true;
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
