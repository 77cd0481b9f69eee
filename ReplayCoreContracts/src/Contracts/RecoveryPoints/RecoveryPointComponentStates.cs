/*
 * Bit flags that record which checks ran on a recovery point or volume image and how they came
 * out, so several states can sit together in one value, such as the State members of
 * RecoveryPointInfo and VolumeImageInfo. Each member except None and PassedFailedUnknownMask is
 * one distinct bit, from bit 0 up to bit 40. The contract serializer writes a combined value as
 * the names of its set members, so each bit needs its EnumMember attribute, and renaming a member
 * changes what goes over the wire.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The states of the checks and of the consistency of a recovery point or of one of its volume images.
    /// </summary>
    [Flags]
    [DataContract]
    public enum RecoveryPointComponentStates : long
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Passed = 1L << 0,

        [EnumMember]
        Failed = 1L << 1,

        [EnumMember]
        Unknown = 1L << 2,

        [EnumMember]
        NotPassedLinkedFailedUnknownMask = 1L << 3,

        [EnumMember]
        New = 1L << 4,

        [EnumMember]
        Available = 1L << 5,

        [EnumMember]
        Completed = 1L << 6,

        [EnumMember]
        Required = 1L << 7,

        [EnumMember]
        Verification = 1L << 8,

        [EnumMember]
        Verified = 1L << 9,

        [EnumMember]
        VerificationUnknown = 1L << 10,

        [EnumMember]
        ChecksumVerify = 1L << 11,

        [EnumMember]
        ChecksumCheckCompleted = 1L << 12,

        [EnumMember]
        ChecksumCheckFailed = 1L << 13,

        [EnumMember]
        ContainsChecksumException = 1L << 14,

        [EnumMember]
        ContainsCorruptException = 1L << 15,

        [EnumMember]
        MountVerify = 1L << 16,

        [EnumMember]
        AttachabilityPerformed = 1L << 17,

        [EnumMember]
        AttachabilityTimeout = 1L << 18,

        [EnumMember]
        SqlDbConsistencyChecks = 1L << 19,

        [EnumMember]
        OracleConsistencyChecks = 1L << 20,

        [EnumMember]
        OracleDataFileIntegrityCheckFailed = 1L << 21,

        [EnumMember]
        OracleDataFileIntegrityCheckSucceeded = 1L << 22,

        [EnumMember]
        OracleFailedIntegrityCheckState = 1L << 23,

        [EnumMember]
        OracleSuccessIntegrityCheckState = 1L << 24,

        [EnumMember]
        ExchangeFailedConsistencyCheckState = 1L << 25,

        [EnumMember]
        ExchangeSuccessConsistencyCheckState = 1L << 26,

        [EnumMember]
        ApplicationConsistent = 1L << 27,

        [EnumMember]
        CrashConsistent = 1L << 28,

        [EnumMember]
        GreenConsistent = 1L << 29,

        [EnumMember]
        YellowPartiallyConsistent = 1L << 30,

        /// <summary>
        /// Bit 31 would be the sign bit of an int; as a long the value stays positive, 2147483648.
        /// </summary>
        [EnumMember]
        RedCriticalError = 1L << 31,

        /// <summary>
        /// From this member on, the bits no longer fit in 32 bits, so the enum has to be based on
        /// long.
        /// </summary>
        [EnumMember]
        CriticalError = 1L << 32,

        [EnumMember]
        Error = 1L << 33,

        [EnumMember]
        TridentFailedState = 1L << 34,

        [EnumMember]
        TridentInProgressState = 1L << 35,

        [EnumMember]
        TridentMergedState = 1L << 36,

        [EnumMember]
        VolumeCheckDiskFailed = 1L << 37,

        [EnumMember]
        VolumeCheckDiskPassed = 1L << 38,

        [EnumMember]
        RepairableCheckDiskIssuesFound = 1L << 39,

        [EnumMember]
        UnrepairableCheckDiskIssuesFound = 1L << 40,

        /// <summary>
        /// Combines the first three bits, 1 | 2 | 4 = 7. Masking a state with it keeps only the
        /// pass, fail or unknown result; for example, (Passed | Verified) &amp; 7 = 1, which is
        /// Passed.
        /// </summary>
        [EnumMember]
        PassedFailedUnknownMask = Passed | Failed | Unknown
    }
}
