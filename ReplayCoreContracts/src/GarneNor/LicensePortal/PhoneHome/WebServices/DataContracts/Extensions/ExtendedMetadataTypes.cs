/*
 * Bit flags naming kinds of extended metadata. Each member is a distinct power of two, so several
 * combine into one value; for example Exchange | Sql = 6 and Encryption | FailedTransfer = 24.
 */
using System;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    /// <summary>
    /// The extended metadata that the licence portal asks the Core to send with its heartbeat.
    /// </summary>
    [Flags]
    [DataContract(Name = "ExtendedMetadataTypes", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public enum ExtendedMetadataTypes
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Virtualization = 1,

        [EnumMember]
        Exchange = 2,

        [EnumMember]
        Sql = 4,

        [EnumMember]
        Encryption = 8,

        /// <summary>
        /// The members from FailedTransfer on name kinds of failed jobs. A new member needs the
        /// next unused power of two, 512.
        /// </summary>
        [EnumMember]
        FailedTransfer = 16,

        [EnumMember]
        FailedReplication = 32,

        [EnumMember]
        FailedLocalExport = 64,

        [EnumMember]
        FailedExportEnvironment = 128,

        [EnumMember]
        FailedVerification = 256,
    }
}
