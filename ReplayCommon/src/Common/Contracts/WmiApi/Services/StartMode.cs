using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// How a Windows service starts, as the StartMode of Win32_Service names it.
    /// </summary>
    [DataContract(Name = "startMode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum StartMode
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Boot,

        [EnumMember]
        System,

        [EnumMember]
        Auto,

        [EnumMember]
        Manual,

        [EnumMember]
        Disabled,
    }
}
