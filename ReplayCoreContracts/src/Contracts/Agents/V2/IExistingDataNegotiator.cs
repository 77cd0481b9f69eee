using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Agents.V2
{
    /// <summary>
    /// Agrees with a protected machine on which blocks of a restarted transfer the repository
    /// already holds, so they are not sent again.
    /// </summary>
    public interface IExistingDataNegotiator
    {
    }
}
