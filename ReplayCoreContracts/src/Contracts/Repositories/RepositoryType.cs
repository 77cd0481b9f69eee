using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Kind of storage behind a repository.
    /// </summary>
    [DataContract]
    public enum RepositoryType
    {
        [EnumMember] Unknown,
        [EnumMember] None,
        [EnumMember] Regular,
        [EnumMember] Dvm,
        [EnumMember] O3E,
        [EnumMember] O3e,
        [EnumMember] O3EPhantom,
        [EnumMember] ReFsPhantom,
        [EnumMember] Phantom,
        [EnumMember] LocalO3E,
        [EnumMember] RemoteO3E,
        [EnumMember] O3EDR,
        [EnumMember] O3EBridge,
        [EnumMember] O3EDirect,
        [EnumMember] O3E_S3,
        [EnumMember] O3EDrAmazonS3IntegrityCheck,
        [EnumMember] O3EDrGoogleCloudIntegrityCheck,
        [EnumMember] Cloud,
        [EnumMember] CloudStorage,
        [EnumMember] S3,
        [EnumMember] AmazonS3,
        [EnumMember] Local,
        [EnumMember] Backup,
        [EnumMember] BackupSystem,
        [EnumMember] HostedBackupLibrary,
        [EnumMember] Library,
        [EnumMember] StagingArea,
        [EnumMember] Service,
        [EnumMember] RpfsRepository,
        [EnumMember] Replicated,
        [EnumMember] ExternalVmwareDevice,
        [EnumMember] External,
        [EnumMember] DataProxyRepository,
        [EnumMember] Vhd,
        [EnumMember] SharedVhd,
        [EnumMember] SharedVhdx,
        [EnumMember] VSphere,
        [EnumMember] V1,
        [EnumMember] V2,
        [EnumMember] SeedDrive,
        [EnumMember] SAFS,
        [EnumMember] ExtendedSAFS,
        [EnumMember] ReFS,
        [EnumMember] Primary,
        [EnumMember] PhysicalTape,
        [EnumMember] EmbeddedTape,
        [EnumMember] OnlineStorage,
        [EnumMember] Native,
        [EnumMember] MsExchangeJobArchive,
        [EnumMember] FrequentIncrements,
        [EnumMember] File,
        [EnumMember] Disabled,
        [EnumMember] Diffread,
        [EnumMember] Default,
        [EnumMember] DDFS,
        [EnumMember] CAStor,
        [EnumMember] All
    }
}
