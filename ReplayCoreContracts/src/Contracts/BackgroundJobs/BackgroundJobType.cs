/*
 * Job types sent by member name, since each member carries EnumMember; renaming a member changes
 * what clients receive, while casts see only the number. Most members are listed by name, but
 * their numbers do not follow that order, so a new type needs a number no member holds. The two
 * aliases lack EnumMember, so their values go on the wire under the names they alias.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The kind of work a job does; each job class names its type in BackgroundJobStaticInfo.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public enum BackgroundJobType
    {
        /// <summary>
        /// Value of an unset JobType, as in a new BackgroundJobInfo or BackgroundJobSettings.
        /// </summary>
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        AdHocDeleteRecoveryPointsJob = 1,

        /// <summary>
        /// Numbered 170 though listed second; a member's place in the list says nothing about its
        /// value.
        /// </summary>
        [EnumMember]
        AddAgent = 170,

        [EnumMember]
        AddDriversJob = 2,

        [EnumMember]
        AddHyperVServerAgent = 3,

        [EnumMember]
        AddUltraVncJob = 4,

        [EnumMember]
        AgentRollupJob = 5,

        [EnumMember]
        AgentStorageMigration = 6,

        [EnumMember]
        AgentVolumesCheckDisk = 7,

        [EnumMember]
        AgentVolumesMountCheck = 8,

        [EnumMember]
        AgentVolumesOrphanedCheck = 9,

        [EnumMember]
        AgentVolumesReadCheck = 10,

        [EnumMember]
        AttachabilityAgent = 11,

        [EnumMember]
        AttachabilityDatabase = 12,

        /// <summary>
        /// Backup (13) and BackupF2F (14) are separate types; a settings entry naming one does not
        /// name the other.
        /// </summary>
        [EnumMember]
        Backup = 13,

        [EnumMember]
        BackupF2F = 14,

        [EnumMember]
        CheckRecoveryPoints = 15,

        [EnumMember]
        CheckRepository = 16,

        [EnumMember]
        CheckRepositoryIntegrity = 17,

        [EnumMember]
        ChecksumCheck = 18,

        [EnumMember]
        CloudReplicationJob = 19,

        [EnumMember]
        CloudReplicationTransfer = 20,

        [EnumMember]
        CloudVolumeTransferJob = 21,

        [EnumMember]
        CollectDiagnosticInformation = 22,

        [EnumMember]
        CollectServerLogs = 23,

        [EnumMember]
        CopyFilesForBootCdBuild = 24,

        [EnumMember]
        CreateApplianceVolume = 25,

        [EnumMember]
        CreateBmrUsbKey = 26,

        [EnumMember]
        CreateBootCd = 27,

        [EnumMember]
        CreateIsoForBootCdJob = 28,

        [EnumMember]
        CreateNetworkSettingsRegistryFileForBootCdJob = 29,

        [EnumMember]
        CreateRepositoryJob = 30,

        [EnumMember]
        DatabaseChecksumCheckJob = 31,

        [EnumMember]
        DatabaseMountabilityCheckJob = 32,

        /// <summary>
        /// DeleteAllRecoveryPointsJob (33), DeleteRecoveryPointsChainJob (39) and
        /// AdHocDeleteRecoveryPointsJob (1) are separate types.
        /// </summary>
        [EnumMember]
        DeleteAllRecoveryPointsJob = 33,

        [EnumMember]
        DeleteBootCdTemporaryFilesJob = 34,

        [EnumMember]
        DeleteDuplicateVolumeImages = 35,

        [EnumMember]
        DeleteHyperVAgent = 36,

        [EnumMember]
        DeleteHyperVServer = 37,

        [EnumMember]
        DeleteOrphanVolumeImagesChainJob = 38,

        [EnumMember]
        DeleteRecoveryPointsChainJob = 39,

        [EnumMember]
        DeleteRepository = 40,

        [EnumMember]
        DeleteVolumeImages = 41,

        /// <summary>
        /// Deploy (42) and DeployCloudVirtualMachine (43) are separate types.
        /// </summary>
        [EnumMember]
        Deploy = 42,

        [EnumMember]
        DeployCloudVirtualMachine = 43,

        [EnumMember]
        DownloadExchangeDllsJob = 44,

        [EnumMember]
        DownloadFromCloudJob = 45,

        [EnumMember]
        DumpRepositoryStructure = 46,

        [EnumMember]
        EsxVirtualMachinesConsolidationJob = 47,

        [EnumMember]
        ExpandObnoriaImage = 48,

        /// <summary>
        /// Export, ExportImage, ExportRecoveryJob and ExportRecoveryPointJob are four distinct
        /// values, 49 to 52.
        /// </summary>
        [EnumMember]
        Export = 49,

        [EnumMember]
        ExportImage = 50,

        [EnumMember]
        ExportRecoveryJob = 51,

        [EnumMember]
        ExportRecoveryPointJob = 52,

        [EnumMember]
        ExportRegistryKeys = 53,

        [EnumMember]
        ExportVolumeImagesTree = 54,

        /// <summary>
        /// 184, the highest value, is set out of sequence among the fifties.
        /// </summary>
        [EnumMember]
        FileRestore = 184,

        [EnumMember]
        FileSearchJob = 55,

        [EnumMember]
        FixEpochNumbers = 56,

        [EnumMember]
        FixVmAllocatedBlocksJob = 57,

        [EnumMember]
        FtbuSetup = 58,

        [EnumMember]
        IndexFileDelete = 59,

        /// <summary>
        /// IntegrityCheck (60) is separate from CheckRepositoryIntegrity (17),
        /// RepositoryVolumesIntegrityCheck (125) and the Oracle checks.
        /// </summary>
        [EnumMember]
        IntegrityCheck = 60,

        [EnumMember]
        LoadRecoveryPoints = 61,

        [EnumMember]
        LocalMountRecoveryPoint = 62,

        [EnumMember]
        LogTruncation = 63,

        [EnumMember]
        MailRestore = 64,

        [EnumMember]
        MaintainRepository = 65,

        [EnumMember]
        MergeEsxServerAgentJob = 66,

        /// <summary>
        /// MountRecoveryPoint (67) and LocalMountRecoveryPoint (62) are different types.
        /// </summary>
        [EnumMember]
        MountRecoveryPoint = 67,

        [EnumMember]
        MountVolumeImageJob = 68,

        /// <summary>
        /// Holds 69, shared with the alias below; 70 belongs to no member.
        /// </summary>
        [EnumMember]
        MountabilityCheck = 69,

        // The mountability check job is registered under this name and its queue limits it under MountabilityCheck: one type.
        MountabilityCheckJob = MountabilityCheck,

        [EnumMember]
        MountedVolumeFileRestore = 71,

        [EnumMember]
        MountedVolumeFileSearch = 72,

        [EnumMember]
        MoveVirtualMachineJob = 73,

        [EnumMember]
        MrOpenExchangeDatabase = 74,

        [EnumMember]
        MrSearch = 75,

        [EnumMember]
        NightlyAttachabilityJob = 76,

        [EnumMember]
        NightlyDeferredDelete = 77,

        [EnumMember]
        O3EPhantomReanimate = 78,

        [EnumMember]
        O3EServerRestart = 79,

        [EnumMember]
        O3EServerRestartAction = 80,

        [EnumMember]
        O3EServiceDeploy = 81,

        [EnumMember]
        O3EServiceUpgrade = 82,

        [EnumMember]
        OracleDatabaseIntegrityCheck = 83,

        [EnumMember]
        OracleEnableArchiveLogMode = 84,

        [EnumMember]
        OracleEnableArchiveLogModeOnDatabase = 85,

        /// <summary>
        /// Holds 86, shared with the alias below; 87 belongs to no member, and the next one is 88.
        /// </summary>
        [EnumMember]
        OracleIntegrityCheck = 86,

        // The Oracle integrity check job is registered as OracleIntegrityCheck and its queue limits it under this name: one type.
        OracleIntegrityCheckJob = OracleIntegrityCheck,

        [EnumMember]
        OracleLogTruncation = 88,

        /// <summary>
        /// OracleRemountDatabaseJob (89) and OracleRemountJob (90) are separate types despite their
        /// similar names.
        /// </summary>
        [EnumMember]
        OracleRemountDatabaseJob = 89,

        [EnumMember]
        OracleRemountJob = 90,

        [EnumMember]
        ParentSafekeeping = 91,

        [EnumMember]
        PersistCoreState = 92,

        [EnumMember]
        ProtectEsxVirtualMachineJob = 93,

        [EnumMember]
        ProtectHyperVVirtualMachine = 94,

        [EnumMember]
        ProtectSharedVhdx = 95,

        [EnumMember]
        ProvisionStorage = 96,

        [EnumMember]
        PushInstall = 97,

        [EnumMember]
        RasrRestore = 98,

        [EnumMember]
        RecalculateCache = 99,

        [EnumMember]
        RecoveryPointsAttachabilityJob = 100,

        /// <summary>
        /// RefreshAgentMetadataJob (101) and RefreshAgentsMetadataJob (102) differ by one letter
        /// yet are distinct values.
        /// </summary>
        [EnumMember]
        RefreshAgentMetadataJob = 101,

        [EnumMember]
        RefreshAgentsMetadataJob = 102,

        [EnumMember]
        RegisterO3EPhantomRepository = 103,

        [EnumMember]
        RegisterRepository = 104,

        [EnumMember]
        RelocateOutdatedRecoveryPoints = 105,

        [EnumMember]
        RemoteReplicationDeleteVolumeImagesJob = 106,

        [EnumMember]
        RemoteReplicationJob = 107,

        [EnumMember]
        RemoteReplicationRollupJob = 108,

        [EnumMember]
        RemoteReplicationTransferJob = 109,

        [EnumMember]
        RemoteReplicationUpdateMetadataJob = 110,

        [EnumMember]
        RemoteReplicationUploadExchangeDlls = 111,

        [EnumMember]
        RemoteRollupRollupAgentJob = 112,

        [EnumMember]
        RemoveSharedVhdx = 113,

        [EnumMember]
        RemoveSharedVirtualDisks = 114,

        [EnumMember]
        ReplicateToTargetRepositoryJob = 115,

        /// <summary>
        /// Replication (116) and ReplicationCoreJob (117) are distinct, and so are the remote
        /// replication members such as RemoteReplicationJob (107).
        /// </summary>
        [EnumMember]
        Replication = 116,

        [EnumMember]
        ReplicationCoreJob = 117,

        [EnumMember]
        ReplicationDeleteVolumeImages = 118,

        [EnumMember]
        ReplicationRollup = 119,

        /// <summary>
        /// ReplicationTransfer (120) is neither Transfer (138) nor TransferJob (139).
        /// </summary>
        [EnumMember]
        ReplicationTransfer = 120,

        /// <summary>
        /// ReplicationUpdateMetadata (121) and ReplicationUpdateMetadataJob (122) are two types; a
        /// settings entry naming one does not name the other.
        /// </summary>
        [EnumMember]
        ReplicationUpdateMetadata = 121,

        [EnumMember]
        ReplicationUpdateMetadataJob = 122,

        [EnumMember]
        ReplicationUploadExchangeDllsJob = 123,

        [EnumMember]
        RepositoryReanimate = 124,

        [EnumMember]
        RepositoryVolumesIntegrityCheck = 125,

        [EnumMember]
        ResetRecoveryPointSecretsJob = 126,

        [EnumMember]
        RestoreFromBackup = 127,

        /// <summary>
        /// RestoreJob (128) is distinct from RestoreFromBackup (127), ScheduledRestore (135) and
        /// FileRestore (184).
        /// </summary>
        [EnumMember]
        RestoreJob = 128,

        /// <summary>
        /// Rollback (129) and RollbackRecoveryJob (130) are separate values.
        /// </summary>
        [EnumMember]
        Rollback = 129,

        [EnumMember]
        RollbackRecoveryJob = 130,

        /// <summary>
        /// Rollup (131), AgentRollupJob (5), ReplicationRollup (119) and RemoteReplicationRollupJob
        /// (108) each have their own value.
        /// </summary>
        [EnumMember]
        Rollup = 131,

        [EnumMember]
        Safekeeping = 132,

        [EnumMember]
        SchedulableReplicationJob = 133,

        [EnumMember]
        ScheduledArchive = 134,

        [EnumMember]
        ScheduledRestore = 135,

        [EnumMember]
        StopO3EServerActivities = 136,

        /// <summary>
        /// TapeBackup is 183 while TapeRestore just below is 137; paired names do not share a
        /// numeric range.
        /// </summary>
        [EnumMember]
        TapeBackup = 183,

        [EnumMember]
        TapeRestore = 137,

        /// <summary>
        /// Transfer (138) and TransferJob (139) are separate types, unlike the MountabilityCheck
        /// and OracleIntegrityCheck aliases.
        /// </summary>
        [EnumMember]
        Transfer = 138,

        [EnumMember]
        TransferJob = 139,

        [EnumMember]
        UpdateHyperVVirtualMachineMetadataJob = 140,

        [EnumMember]
        UpdateSharedVhdxMetadataJob = 141,

        /// <summary>
        /// UploadExchangeDlls (142) is distinct from the two replication upload members, 111 and
        /// 123.
        /// </summary>
        [EnumMember]
        UploadExchangeDlls = 142,

        [EnumMember]
        UploadReplicaFiles = 143,

        [EnumMember]
        UploadToCloudJob = 144,

        [EnumMember]
        VerificationJob = 145,

        [EnumMember]
        VolumeExport = 146,

        [EnumMember]
        VolumeTransferDirectToTarget = 147,

        /// <summary>
        /// From here down, members follow their numbers, 148 to 153 and then 180 to 182, not their
        /// names.
        /// </summary>
        [EnumMember]
        AddEsxVirtualMachineAgents = 148,

        [EnumMember]
        DirectVolumeFileSearch = 149,

        [EnumMember]
        DeleteAgent = 150,

        [EnumMember]
        RepositoryOptimization = 151,

        [EnumMember]
        RestoreProvisioning = 152,

        /// <summary>
        /// 153 ends the dense range; 154 to 169 belong to no member.
        /// </summary>
        [EnumMember]
        AutoUpdate = 153,

        /// <summary>
        /// Starts the 180s; 171 to 179 belong to no member.
        /// </summary>
        [EnumMember]
        MountRepository = 180,

        [EnumMember]
        PersistDedupeCache = 181,

        /// <summary>
        /// 182 is the last value listed; 183 and 184 appear earlier, under TapeBackup and
        /// FileRestore.
        /// </summary>
        [EnumMember]
        PackObnoriaImage = 182
    }
}
