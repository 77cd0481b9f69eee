using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// How the Core takes updates: never checks (Off), only tells (Notify), installs minor zip
    /// packages by itself (Auto), installs every minor update by itself (AutoAlways).
    /// </summary>
    [DataContract(Name = "updatePolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum UpdatePolicy
    {
        [EnumMember]
        Off = 0,

        [EnumMember]
        Notify = 1,

        [EnumMember]
        Auto = 2,

        [EnumMember]
        AutoAlways = 3
    }
}
