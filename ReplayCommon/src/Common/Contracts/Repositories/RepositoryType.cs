/*
 * Lists the kinds of repository that recovery points can be kept in, each with an explicit number.
 * Only the members marked EnumMember are named in the data contract. Four more names are aliases
 * that reuse another member's number, so each compares equal to its target.
 */
namespace Replay.Common.Contracts.Repositories
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The kind of a repository (storage) that recovery points are kept in.
    /// </summary>
    [DataContract]
    public enum RepositoryType
    {
        /// <summary>
        /// Zero is the default of any RepositoryType, so an unset field reads as Default.
        /// </summary>
        [EnumMember]
        Default = 0,

        /// <summary>
        /// RpfsRepository below shares this value 1, so a test against Dvm is also true for it.
        /// </summary>
        [EnumMember]
        Dvm = 1,

        [EnumMember]
        O3E = 2,

        [EnumMember]
        O3EPhantom = 3,

        [EnumMember]
        O3EDR = 4,

        [EnumMember]
        O3EDirect = 5,

        [EnumMember]
        O3EBridge = 6,

        [EnumMember]
        RemoteO3E = 7,

        [EnumMember]
        LocalO3E = 8,

        [EnumMember]
        Cloud = 9,

        [EnumMember]
        CloudStorage = 10,

        [EnumMember]
        Backup = 11,

        [EnumMember]
        BackupSystem = 12,

        [EnumMember]
        External = 13,

        [EnumMember]
        ExternalVmwareDevice = 14,

        [EnumMember]
        StagingArea = 15,

        [EnumMember]
        Replicated = 16,

        [EnumMember]
        SeedDrive = 17,

        [EnumMember]
        Library = 18,

        [EnumMember]
        HostedBackupLibrary = 19,

        [EnumMember]
        EmbeddedTape = 20,

        [EnumMember]
        PhysicalTape = 21,

        [EnumMember]
        File = 22,

        [EnumMember]
        Local = 23,

        [EnumMember]
        Native = 24,

        [EnumMember]
        Primary = 25,

        [EnumMember]
        Regular = 26,

        [EnumMember]
        Service = 27,

        [EnumMember]
        SharedVhd = 28,

        [EnumMember]
        SharedVhdx = 29,

        [EnumMember]
        Vhd = 30,

        [EnumMember]
        VSphere = 31,

        [EnumMember]
        ReFS = 32,

        [EnumMember]
        ReFsPhantom = 33,

        /// <summary>
        /// The DVM repository under the name it reports itself by (the checks of its kind compare with Dvm).
        /// </summary>
        RpfsRepository = Dvm,

        [EnumMember]
        DataProxyRepository = 35,

        [EnumMember]
        AmazonS3 = 36,

        [EnumMember]
        S3 = 37,

        [EnumMember]
        O3E_S3 = 38,

        [EnumMember]
        CAStor = 39,

        [EnumMember]
        DDFS = 40,

        [EnumMember]
        SAFS = 41,

        [EnumMember]
        ExtendedSAFS = 42,

        [EnumMember]
        OnlineStorage = 43,

        [EnumMember]
        FrequentIncrements = 44,

        [EnumMember]
        Diffread = 45,

        [EnumMember]
        MsExchangeJobArchive = 46,

        [EnumMember]
        O3EDrAmazonS3IntegrityCheck = 47,

        [EnumMember]
        O3EDrGoogleCloudIntegrityCheck = 48,

        [EnumMember]
        Phantom = 49,

        [EnumMember]
        Disabled = 50,

        [EnumMember]
        V1 = 51,

        [EnumMember]
        V2 = 52,

        [EnumMember]
        None = 53,

        [EnumMember]
        Unknown = 54,

        /// <summary>
        /// All is an ordinary value, not a union of the others: the enum has no Flags attribute, so
        /// All matches nothing but itself.
        /// </summary>
        [EnumMember]
        All = 55,

        // The names of the kinds of repository that an archive is written from.
        dedupe = O3EDR,
        /// <summary>
        /// Like dedupe above and backup below, this lowercase alias reuses an existing number (here
        /// 3, the value of O3EPhantom) and has no EnumMember of its own.
        /// </summary>
        phantom = O3EPhantom,
        backup = Backup
    }
}
