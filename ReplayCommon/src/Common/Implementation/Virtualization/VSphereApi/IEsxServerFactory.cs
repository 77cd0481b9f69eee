using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Creates unconnected servers whose connections live as long as given.
    /// </summary>
    public interface IEsxServerFactory
    {
        IEsxServerInternal Create(TimeSpan connectionLifetime);
    }
}
