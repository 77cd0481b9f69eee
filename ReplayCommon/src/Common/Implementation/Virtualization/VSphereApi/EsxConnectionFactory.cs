/*
 * Builds an EsxConnection around a service made by the given service factory, rejecting a null
 * factory; the connection is not logged in until its Login is called.
 */
using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxConnectionFactory : IEsxConnectionFactory
    {
        public EsxConnection Create(IVimServiceFactory vimServiceFactory, string server, int port, TimeSpan timeout)
        {
            if (vimServiceFactory == null)
            {
                throw new ArgumentNullException(nameof(vimServiceFactory));
            }

            return new EsxConnection(vimServiceFactory.Create(server, port, timeout));
        }
    }
}
