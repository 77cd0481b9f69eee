/*
 * Bit flags the dedupe engine reports, so one value can carry several failures at once, such as
 * IoError | Corrupted = 0x60. OK is zero and means no flag is set; test single flags with a
 * bitwise and, because HasFlag(OK) is true for every value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Result flags that the dedupe engine reports for an operation or for each record of it.
    /// </summary>
    [Flags]
    [DataContract]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Name kept")]
    public enum ResultCodes : ulong
    {
        [EnumMember] OK = 0,
        [EnumMember] Pending = 1UL << 0,
        [EnumMember] BadInputParameters = 1UL << 1,
        [EnumMember] NotFound = 1UL << 2,
        [EnumMember] Full = 1UL << 3,
        [EnumMember] OutOfMemory = 1UL << 4,
        [EnumMember] IoError = 1UL << 5,
        [EnumMember] Corrupted = 1UL << 6,
        [EnumMember] Offline = 1UL << 7,
        [EnumMember] NotMounted = 1UL << 8,
        [EnumMember] AccessDenied = 1UL << 9,
        [EnumMember] AlreadyExists = 1UL << 10,
        [EnumMember] InUse = 1UL << 11,
        [EnumMember] KeyMismatch = 1UL << 12,
        [EnumMember] EncryptionKeyRequired = 1UL << 13,
        [EnumMember] ChecksumMismatch = 1UL << 14,
        [EnumMember] Cancelled = 1UL << 15,
        [EnumMember] Timeout = 1UL << 16,
        [EnumMember] ReadOnly = 1UL << 17,
        [EnumMember] InvalidDeviceId = 1UL << 18,
        /// <summary>
        /// Bit 35 does not fit in a 32-bit int, so the enum needs its ulong base.
        /// </summary>
        [EnumMember] DataIntegrityViolation = 1UL << 35
    }
}
