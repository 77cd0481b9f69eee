/*
 * Ranks how serious a licence notification is, from Info 0 through Warning 1 to Error 2; the data
 * contract sends each member by its name.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// How serious a licence notification is.
    /// </summary>
    [DataContract(Name = "licenseNotificationLevel", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum LicenseNotificationLevel
    {
        [EnumMember]
        Info = 0,

        [EnumMember]
        Warning = 1,

        [EnumMember]
        Error = 2,
    }
}
