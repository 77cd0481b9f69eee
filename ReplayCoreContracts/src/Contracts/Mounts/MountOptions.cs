namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class MountOptions
    {
    }
}
