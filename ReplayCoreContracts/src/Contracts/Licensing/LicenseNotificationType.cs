/*
 * Names the cause of a licence notification: key or date expiry, grace periods, blocked status,
 * capacity and repository size limits, and agent licence periods or blocks. Each member has a
 * fixed number and the data contract sends it by its name, so renaming a member changes the wire
 * form.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The kind of a licence notification.
    /// </summary>
    [DataContract(Name = "licenseNotificationType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum LicenseNotificationType
    {
        /// <summary>
        /// Zero is the default of an unset field, so a notification whose type was never set reads
        /// as None.
        /// </summary>
        [EnumMember]
        None = 0,

        [EnumMember]
        LicenseKeyExpired = 1,

        [EnumMember]
        LicenseKeyDateThresholdExpired = 2,

        [EnumMember]
        GracePeriodExpired = 3,

        [EnumMember]
        GracePeriodOver = 4,

        [EnumMember]
        NeverUpdatedThresholdExpired = 5,

        [EnumMember]
        BlockedStatusReceived = 6,

        [EnumMember]
        CapacityLimitExceedingWarning = 7,

        [EnumMember]
        CapacityLimitExceededWarning = 8,

        [EnumMember]
        CapacityLimitExceededError = 9,

        [EnumMember]
        RepositorySizeSoftLimitExceeded = 10,

        [EnumMember]
        RepositorySizeHardLimitExceeded = 11,

        [EnumMember]
        AgentLicensePeriodExpired = 12,

        [EnumMember]
        AgentLicensePeriodThresholdExpired = 13,

        [EnumMember]
        AgentBlocked = 14,
    }
}
