using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CoreCallback;
using System.Net;

namespace Replay.Core.Contracts.CoreCallback
{
    public interface ICoreCallbackService
    {
        CoreCallbackResponse ProcessAgentProtectionRequest(CoreCallbackRequest coreCallbackRequest, IPAddress address);
    }
}
