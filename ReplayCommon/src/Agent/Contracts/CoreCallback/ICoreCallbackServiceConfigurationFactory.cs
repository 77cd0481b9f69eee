/*
 * Builds a new core callback configuration through its one method.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.CoreCallback
{
    public interface ICoreCallbackServiceConfigurationFactory
    {
        CoreCallbackServiceConfiguration Create();
    }
}
