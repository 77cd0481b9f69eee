/*
 * Creates ISspiServer handshake objects for callers through its single CreateServer method.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Sspi
{
    public interface ISspiFactory
    {
        ISspiServer CreateServer();
    }
}
