namespace Replay.Common.Contracts.ShadowCopy
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// How the snapshot of a volume was taken.
    /// </summary>
    [DataContract]
    public enum ShadowCopyType
    {
        [EnumMember]
        Undefined = 0,

        [EnumMember]
        None = 1,

        [EnumMember]
        MicrosoftSoftwareShadowCopy = 2,

        [EnumMember]
        FilesSystem = 3
    }
}
