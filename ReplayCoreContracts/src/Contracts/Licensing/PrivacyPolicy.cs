using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The privacy policy chosen for the Core: what it may send to the vendor.
    /// </summary>
    [DataContract(Name = "privacyPolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PrivacyPolicy
    {
        [EnumMember]
        NotAccepted = 0,

        [EnumMember]
        Accepted = 1,

        [EnumMember]
        Level_1 = 2,

        [EnumMember]
        AllowCyrivoDataAnalysis = 3,
    }
}
