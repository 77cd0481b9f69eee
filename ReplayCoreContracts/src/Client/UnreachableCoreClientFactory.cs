// Stand-in for the generated REST client library of the Core's API, as one Core reaches another (replication):
// no other Core's API can be reached from here, so each client is an UnreachableCoreClient.
using System;

namespace Replay.Core.Client
{
    public class UnreachableCoreClientFactory : ICoreClientFactory
    {
        public ICoreClient Create(Uri uri)
        {
            return new UnreachableCoreClient(uri);
        }
    }
}
