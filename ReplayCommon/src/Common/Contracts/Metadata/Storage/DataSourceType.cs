namespace Replay.Common.Contracts.Metadata.Storage
{
    using global::System;
    using global::System.Runtime.Serialization;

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
