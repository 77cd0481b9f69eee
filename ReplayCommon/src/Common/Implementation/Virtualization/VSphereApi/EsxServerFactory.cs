/*
 * Hands out a new EsxServer for each Create call, passing on the connection lifetime it is given.
 */
using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Creates <see cref="EsxServer"/> objects.
    /// </summary>
    public class EsxServerFactory : IEsxServerFactory
    {
        public IEsxServerInternal Create(TimeSpan connectionLifetime)
        {
            return new EsxServer(connectionLifetime);
        }
    }
}
