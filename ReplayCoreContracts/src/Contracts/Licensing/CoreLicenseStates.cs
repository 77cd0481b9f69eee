/*
 * Each non-zero member is a power of two, so states combine; for example, 1 | 2 = 3 means Ok with
 * LicenseKeyAboutToExpire.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The licence states of the Core.
    /// </summary>
    [Flags]
    [DataContract(Name = "coreLicenseStates", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum CoreLicenseStates
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Ok = 1,

        [EnumMember]
        LicenseKeyAboutToExpire = 2,

        [EnumMember]
        LicenseKeyExpired = 4,

        [EnumMember]
        GracePeriodExpired = 8,

        [EnumMember]
        Blocked = 16,
    }
}
