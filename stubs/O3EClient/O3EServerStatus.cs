// Stand-in for the O3E storage server client library's answer to a status query of a storage server.
using Replay.Common.O3E.Contracts;

namespace Replay.Common.O3E.Implementation
{
    public class O3EServerStatus
    {
        public ServerState ServerState { get; set; }
    }
}
