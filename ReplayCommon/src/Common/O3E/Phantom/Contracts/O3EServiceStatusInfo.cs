using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    /// <summary>
    /// The state of each back-end service of the storage server, by service name (ocafsd,
    /// ocaconfigsvc, sc_server, ocauisvc). Names are compared without regard to case.
    /// </summary>
    public class O3EServiceStatusInfo
    {
        public O3EServiceStatusInfo()
        {
            ServiceStatuses = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        }

        public IDictionary<string, State> ServiceStatuses { get; private set; }

        /// <summary>Whether every service listed has the state.</summary>
        public bool AllAre(State state)
        {
            return ServiceStatuses.Count != 0 && ServiceStatuses.Values.All(x => x == state);
        }
    }
}
