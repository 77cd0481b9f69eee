namespace Replay.Core.Contracts.ReplayEngine
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class ReplayEngineCallbackInfo
    {
    }
}
