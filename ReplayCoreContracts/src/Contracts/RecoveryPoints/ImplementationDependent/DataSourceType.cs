namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The kind of source a volume image was taken from.
    /// </summary>
    [DataContract]
    public enum DataSourceType
    {
        [EnumMember]
        Volume = 0,

        [EnumMember]
        WindowsSystem = 1
    }
}
