namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class RollupJobRequest
    {
    }
}
