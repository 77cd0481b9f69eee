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

        /// <summary>
        /// True once Dispose has been called.
        /// </summary>
        protected bool IsDisposed { get; private set; }

        public virtual void Initialize()
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Disposes the service once; later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Throws <see cref="ObjectDisposedException"/> when the service has been disposed.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
