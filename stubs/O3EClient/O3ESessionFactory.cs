// Stand-in for the O3E storage server client library's session factory: a session is the library's logged-on
// connection to a storage server, and no storage server protocol can be spoken here, so opening one fails the way
// the library's does for a server it can't log on to (an O3EException, which the callers handle as an
// inaccessible server).
using System;
using System.Globalization;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;

namespace Replay.Common.O3E.Implementation
{
    public class O3ESessionFactory : IO3ESessionFactory
    {
        public IO3ESession Create(O3ECredentials credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }
            throw new O3EException(string.Format(CultureInfo.InvariantCulture,
                "Cannot open a session to the storage server '{0}': the server does not answer.", credentials.Host));
        }

        public IO3ESession Create(string host)
        {
            return Create(O3ECredentials.DefaultCredentials(host));
        }
    }
}
