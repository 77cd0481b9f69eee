/*
 * Builds the two protobuf-net type models used for serialization, each compiled once in the static
 * constructor. CreateBaseTypeModel returns a fresh runtime model with the shared registrations:
 * inheritance trees given as subtype tags, and types added with their attribute-defined members.
 * InitTypeModel and InitFixedTypeModel each take their own base model, add the subtypes of
 * ClusterResource and compile it. The only difference is that TypeModel maps tag 2000300 to
 * ClusterDisk, while FixedTypeModel has no subtype for that tag. The tags are written into the
 * serialized data, so a registered number must not change or be reused for another type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is complicated class")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Buf", Justification = "It's correct word")]
    public static class ProtoBufTypeModel
    {
        /// <summary>
        /// Set once by the static constructor and only read afterwards.
        /// </summary>
        private static ProtoBuf.Meta.TypeModel _typeModel;

        private static ProtoBuf.Meta.TypeModel _fixedTypeModel;

        /// <summary>
        /// Both models are built at type initialization; if building either one throws, the runtime
        /// reports a TypeInitializationException on every later use of this class. Each Init method
        /// gets its own base model because the two differ in the ClusterResource subtypes, and
        /// registrations on a shared model would end up in both.
        /// </summary>
        static ProtoBufTypeModel()
        {
            InitTypeModel();
            InitFixedTypeModel();
        }

        /// <summary>
        /// The compiled model with ClusterDisk registered under ClusterResource.
        /// </summary>
        public static ProtoBuf.Meta.TypeModel TypeModel
        {
            get { return _typeModel; }
        }

        /// <summary>
        /// The compiled model whose ClusterResource subtypes leave out ClusterDisk. Which of the
        /// two a caller picks decides whether tag 2000300 under ClusterResource is mapped at all.
        /// </summary>
        public static ProtoBuf.Meta.TypeModel FixedTypeModel
        {
            get { return _fixedTypeModel; }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        private static ProtoBuf.Meta.RuntimeTypeModel CreateBaseTypeModel()
        {
            // A new, empty runtime model on each call, so the two callers never share
            // registrations.
            var typeModel = ProtoBuf.Meta.TypeModel.Create();

            // Lets protobuf-net write a type it has no contract for, as its ToString text, if the
            // type offers a public static Parse(string), and read it back through Parse.
            typeModel.AllowParseableTypes = true;

            // A subtype tag shares the field-number space of its base type's own members, so 100
            // and 200 are taken for FileSystemObjectSpecification; a new subtype or member needs
            // another number.
            typeModel[typeof(Repositories.FileAbstraction.DataContracts.FileSystemObjectSpecification)]
                .AddSubType(100, typeof(Repositories.FileAbstraction.DataContracts.DirectorySpecification))
                .AddSubType(200, typeof(Repositories.FileAbstraction.DataContracts.FileSpecification));

            // Registering subtypes of object lets a value declared as object be written with a tag
            // that names its concrete type. For example, a VolumeImageHeader in an object field is
            // written under tag 1000 and read back as a VolumeImageHeader. Types that share a
            // simple name are still distinct types and each needs its own tag. This covers the
            // Phantom-namespace types at 1340 to 1440 and the two OracleDatabaseCollection types
            // at 1500 and 1510.
            typeModel[typeof(object)]
                .AddSubType(1000, typeof(Contracts.RecoveryPoints.VolumeImageHeader))
                .AddSubType(1020, typeof(Contracts.RecoveryPoints.AgentAssociation))
                .AddSubType(1040, typeof(Agent.Contracts.Transfer.VolumePhysicalDisksCollection))
                .AddSubType(1060, typeof(Contracts.Repositories.FileAbstraction.StagingAreaFileMetadataCollection))
                .AddSubType(1070, typeof(Contracts.RecoveryPoints.RollupGranularityCell))
                .AddSubType(1080, typeof(Common.Contracts.Virtualization.Linux.LinuxFileExtents))
                .AddSubType(1090, typeof(Common.Contracts.Virtualization.Linux.LinuxFileExtent))
                .AddSubType(1100, typeof(Common.Contracts.Lvm.LogicalVolume))
                .AddSubType(1110, typeof(Common.Contracts.Lvm.LogicalVolumeSegment))
                .AddSubType(1120, typeof(Common.Contracts.Lvm.LogicalVolumeSegmentMirror))
                .AddSubType(1130, typeof(Common.Contracts.Lvm.LogicalVolumeSegmentStripe))
                .AddSubType(1140, typeof(Common.Contracts.Lvm.LvmConfiguration))
                .AddSubType(1150, typeof(Common.Contracts.Lvm.LvmMetadata))
                .AddSubType(1160, typeof(Common.Contracts.Lvm.PhysicalVolume))
                .AddSubType(1170, typeof(Common.Contracts.Lvm.PhysicalVolumeGroup))
                .AddSubType(1180, typeof(Rollup.CellRollupTransaction))
                .AddSubType(1190, typeof(Common.Contracts.Transfer.ShadowCopyFilesCollection))
                .AddSubType(1200, typeof(Rollup.FileVersionDependency))
                .AddSubType(1210, typeof(Repositories.FileAbstraction.DataContracts.FileVersionNumberCollection))
                .AddSubType(1220, typeof(Contracts.O3E.SnapshotMetadata.O3EVolumeSnapshotSpecification))
                .AddSubType(1230, typeof(Contracts.VSphere.DiskVolumes.EsxVolumeSnapshotMetadata))
                .AddSubType(1240, typeof(Contracts.O3E.O3ERepositoryStoredAgentInfo))
                .AddSubType(1250, typeof(Contracts.O3E.O3ERepositoryCoreInfo))
                .AddSubType(1260, typeof(Contracts.O3E.O3ERepositoryCoreSecurityInfo))
                .AddSubType(1270, typeof(Common.O3E.Contracts.O3EVersionInfo))
                .AddSubType(1280, typeof(Contracts.O3E.O3EVeryShortSnapshotDescription))
                .AddSubType(1290, typeof(Common.O3E.Contracts.O3EServerVersionInfo))
                .AddSubType(1300, typeof(Contracts.VSphere.DiskVolumes.EsxVolumeMetadata))
                .AddSubType(1310, typeof(Common.O3E.Contracts.O3EServerConfiguration))
                .AddSubType(1320, typeof(Replay.Core.Implementation.O3E.O3EVolumeSnapshotMetadataContainer))
                .AddSubType(1330, typeof(Replay.Core.Contracts.HyperV.HyperVVolumeSnapshotMetadata))
                .AddSubType(1340, typeof(Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata.O3ELinkage))
                .AddSubType(1350, typeof(Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata.ReplayLinkage))
                .AddSubType(1360, typeof(Replay.Core.Contracts.O3E.Phantom.O3ERepositoryStoredAgentInfo))
                .AddSubType(1370, typeof(Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata.O3EVolumeSnapshotSpecification))
                .AddSubType(1380, typeof(Replay.Core.Contracts.O3E.Phantom.O3ERepositoryCoreInfo))
                .AddSubType(1390, typeof(Replay.Core.Contracts.O3E.Phantom.O3ERepositoryCoreSecurityInfo))
                .AddSubType(1400, typeof(Replay.Common.O3E.Phantom.Contracts.O3EVersionInfo))
                .AddSubType(1410, typeof(Replay.Core.Contracts.O3E.Phantom.O3EVeryShortSnapshotDescription))
                .AddSubType(1420, typeof(Replay.Common.O3E.Phantom.Contracts.O3EServerVersionInfo))
                .AddSubType(1430, typeof(Replay.Common.O3E.Phantom.Contracts.O3EServerConfiguration))
                .AddSubType(1440, typeof(Replay.Core.Implementation.O3E.Phantom.O3EVolumeSnapshotMetadataContainer))
                .AddSubType(1450, typeof(Common.Contracts.Lvm.LogicalVolumeSegmentRaid1))
                .AddSubType(1460, typeof(Common.Contracts.Metadata.Oracle.OracleDataFileCollection))
                .AddSubType(1470, typeof(Common.Contracts.Metadata.Oracle.OracleLogFileCollection))
                .AddSubType(1480, typeof(Common.Contracts.Metadata.Oracle.OracleControlFileCollection))
                .AddSubType(1490, typeof(Common.Contracts.Metadata.Oracle.OracleHomeCollection))
                .AddSubType(1500, typeof(Common.Contracts.Metadata.Oracle.OracleDatabaseCollection))
                .AddSubType(1510, typeof(Replay.Core.Contracts.RecoveryPoints.Components.Oracle.OracleDatabaseCollection))
                .AddSubType(1520, typeof(Replay.Common.Contracts.Metadata.Oracle.PluggableDatabaseCollection));

            // Nested levels write one tag per level. An ExchangeDatabaseAvailabilityGroup is
            // written under 10020 of ExchangeServerBase and, inside that, under 10030 of
            // ExchangeServer.
            typeModel[typeof(Common.Contracts.Metadata.Exchange.ExchangeServerBase)]
                .AddSubType(10000, typeof(Contracts.RecoveryPoints.Components.Exchange.ExchangeComponents))
                .AddSubType(10020, typeof(Common.Contracts.Metadata.Exchange.ExchangeServer));

            typeModel[typeof(Common.Contracts.Metadata.Exchange.ExchangeServer)]
                .AddSubType(10030, typeof(Common.Contracts.Metadata.Exchange.ExchangeDatabaseAvailabilityGroup));

            // These Sql and Exchange base classes each get one subtype from the Core recovery
            // point components and one from Common metadata, each with its own tag, so either can
            // be read back through the same base.
            typeModel[typeof(Common.Contracts.Metadata.Sql.Base.InstanceBase)]
                .AddSubType(10100, typeof(Contracts.RecoveryPoints.Components.Sql.Instance))
                .AddSubType(10120, typeof(Common.Contracts.Metadata.Sql.Instance));

            typeModel[typeof(Common.Contracts.Metadata.Exchange.LegacyStorageGroupBase)]
                .AddSubType(10200, typeof(Contracts.RecoveryPoints.Components.Exchange.LegacyStorageGroup))
                .AddSubType(10220, typeof(Common.Contracts.Metadata.Exchange.LegacyStorageGroup));

            typeModel[typeof(Common.Contracts.Metadata.Exchange.MailStoreBase)]
                .AddSubType(10300, typeof(Contracts.RecoveryPoints.Components.Exchange.MailStore))
                .AddSubType(10320, typeof(Common.Contracts.Metadata.Exchange.MailStore));

            typeModel[typeof(Common.Contracts.Metadata.Sql.Base.DatabaseBase)]
                .AddSubType(10400, typeof(Contracts.RecoveryPoints.Components.Sql.Database))
                .AddSubType(10420, typeof(Common.Contracts.Metadata.Sql.Database));

            // Storage area kinds: a value read back comes out as the concrete area type that its
            // tag records.
            typeModel[typeof(Common.Contracts.Metadata.Storage.Area.Area)]
                .AddSubType(2000000, typeof(Common.Contracts.Metadata.Storage.Area.VolumeArea))
                .AddSubType(2000020, typeof(Common.Contracts.Metadata.Storage.Area.ErrorArea))
                .AddSubType(2000040, typeof(Common.Contracts.Metadata.Storage.Area.PartitionArea))
                .AddSubType(2000060, typeof(Common.Contracts.Metadata.Storage.Area.UnusableArea))
                .AddSubType(2000080, typeof(Common.Contracts.Metadata.Storage.Area.UnusedArea))
                .AddSubType(2000100, typeof(Common.Contracts.Metadata.Storage.Area.VdsErrorArea))
                .AddSubType(2000120, typeof(Common.Contracts.Metadata.Storage.Area.VdsPartitionArea))
                .AddSubType(2000140, typeof(Common.Contracts.Metadata.Storage.Area.VdsUninitializedArea))
                .AddSubType(2000160, typeof(Common.Contracts.Metadata.Storage.Area.VdsUnusableArea))
                .AddSubType(2000180, typeof(Common.Contracts.Metadata.Storage.Area.VdsUnusedArea));

            // Passing true applies the default behaviour, so the members of these types come from
            // their own attributes rather than from registrations here.
            typeModel.Add(typeof(Repositories.FileAbstraction.DataContracts.FileVersionSpecification), true);

            typeModel.Add(typeof(Repositories.FileAbstraction.DataContracts.CustomMetadataSpecification), true);

            typeModel.Add(typeof(Repositories.Caching.CachedDirectory), true);

            typeModel.Add(typeof(Repositories.Caching.CachedFile), true);

            // The chain runs CommonSummaryMetadata, then CommonMetadata (10500), then
            // AgentMetadata (10600), then AgentMetadataLinux (10900). An AgentMetadataLinux is
            // therefore written as three nested subtype fields, and all three tags must stay as
            // they are for data already stored to be read.
            typeModel[typeof(Common.Contracts.Metadata.CommonSummaryMetadata)]
                .AddSubType(10500, typeof(Common.Contracts.Metadata.CommonMetadata))
                .AddSubType(10510, typeof(Common.Contracts.Metadata.AgentSummaryMetadata));

            typeModel[typeof(Common.Contracts.Metadata.CommonMetadata)]
                .AddSubType(10600, typeof(Common.Contracts.Metadata.AgentMetadata));

            typeModel[typeof(Common.Contracts.Metadata.Exchange.LegacyMailStoreBase)]
                .AddSubType(10700, typeof(Contracts.RecoveryPoints.Components.Exchange.LegacyMailStore))
                .AddSubType(10720, typeof(Common.Contracts.Metadata.Exchange.LegacyMailStore));

            typeModel[typeof(Common.Contracts.Metadata.AgentSummaryMetadata)]
                .AddSubType(10800, typeof(Common.Contracts.Metadata.AgentSummaryMetadataLinux));

            typeModel[typeof(Common.Contracts.Metadata.AgentMetadata)]
                .AddSubType(10900, typeof(Common.Contracts.Metadata.AgentMetadataLinux))
                .AddSubType(10920, typeof(Common.Contracts.Metadata.AgentMetadataEsxVirtualMachine))
                .AddSubType(10940, typeof(Common.Contracts.Metadata.AgentMetadataHyperVVirtualMachine))
                .AddSubType(10960, typeof(Common.Contracts.Metadata.AgentMetadataVirtualMachine));

            // The ESXi and Hyper-V metadata sit under AgentMetadata here, so the member of their own base class is added to them.
            typeModel[typeof(Common.Contracts.Metadata.AgentMetadataEsxVirtualMachine)]
                .Add(100, "ApplicationSupportStatus");
            typeModel[typeof(Common.Contracts.Metadata.AgentMetadataHyperVVirtualMachine)]
                .Add(100, "ApplicationSupportStatus");

            // A CachedFileVersion is written where a FileVersionEntry is declared, under tag
            // 20000.
            typeModel[typeof(Repositories.FileAbstraction.DataContracts.FileVersionEntry)]
                .AddSubType(20000, typeof(Repositories.Caching.CachedFileVersion));

            typeModel[typeof(Common.Contracts.Metadata.Cluster.ClusterResourceGroup)]
                .AddSubType(2000200, typeof(Common.Contracts.Metadata.Exchange.ExchangeVirtualServer))
                .AddSubType(2000220, typeof(Common.Contracts.Metadata.Sql.SqlVirtualServer));

            // HyperVDeviceAsVolume from the virtualization contracts sits under the storage Volume
            // base, alongside LinuxVolume.
            typeModel[typeof(Common.Contracts.Metadata.Storage.Volume)]
                .AddSubType(2000400, typeof(Common.Contracts.Metadata.Storage.LinuxVolume))
                .AddSubType(2000420, typeof(Common.Contracts.Virtualization.HyperV.Protection.HyperVDeviceAsVolume));

            typeModel.Add(typeof(Common.Contracts.Metadata.Oracle.OracleMetadata), true);

            typeModel.Add(typeof(Common.Contracts.Metadata.Oracle.OracleHome), true);

            typeModel.Add(typeof(Common.Contracts.Metadata.Oracle.OracleInstance), true);

            typeModel.Add(typeof(Common.Contracts.Metadata.Oracle.PluggableDatabase), true);

            typeModel.Add(typeof(Contracts.RecoveryPoints.Components.Oracle.OracleCheckResult), true);

            typeModel.Add(typeof(Contracts.Oracle.IntegrityCheck.OracleDataIntegrityCheckResult), true);

            typeModel[typeof(Common.Contracts.Metadata.Oracle.OracleDatabaseBase)]
                .AddSubType(2000600, typeof(Common.Contracts.Metadata.Oracle.OracleDatabase))
                .AddSubType(2000620, typeof(Contracts.RecoveryPoints.Components.Oracle.OracleDatabase));

            // Returned uncompiled, so each caller can still add its own ClusterResource subtypes
            // before compiling.
            return typeModel;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        private static void InitTypeModel()
        {
            var typeModel = CreateBaseTypeModel();

            // Tags 2000300 to 2000350 sit just above the ClusterResourceGroup tags 2000200 and
            // 2000220 of the base; these six belong to ClusterResource only.
            typeModel[typeof(Common.Contracts.Metadata.Cluster.ClusterResource)]
                .AddSubType(2000300, typeof(Common.Contracts.Metadata.Cluster.ClusterDisk))
                .AddSubType(2000310, typeof(Common.Contracts.Metadata.Cluster.ClusterIpAddress))
                .AddSubType(2000320, typeof(Common.Contracts.Metadata.Cluster.ClusterNetworkName))
                .AddSubType(2000330, typeof(Common.Contracts.Metadata.Exchange.ExchangeClusterStore))
                .AddSubType(2000340, typeof(Common.Contracts.Metadata.Sql.SqlVirtualInstance))
                .AddSubType(2000350, typeof(Common.Contracts.Metadata.Sql.SqlAvailabilityGroup));

            // Compile turns the runtime model into a compiled TypeModel, so every registration has
            // to happen before this call.
            _typeModel = typeModel.Compile();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        private static void InitFixedTypeModel()
        {
            var typeModel = CreateBaseTypeModel();

            // Same list and tags as in InitTypeModel but without 2000300. Tags 2000310 to 2000350
            // keep their numbers, so data written with them reads the same through either model.
            typeModel[typeof(Common.Contracts.Metadata.Cluster.ClusterResource)]
                .AddSubType(2000310, typeof(Common.Contracts.Metadata.Cluster.ClusterIpAddress))
                .AddSubType(2000320, typeof(Common.Contracts.Metadata.Cluster.ClusterNetworkName))
                .AddSubType(2000330, typeof(Common.Contracts.Metadata.Exchange.ExchangeClusterStore))
                .AddSubType(2000340, typeof(Common.Contracts.Metadata.Sql.SqlVirtualInstance))
                .AddSubType(2000350, typeof(Common.Contracts.Metadata.Sql.SqlAvailabilityGroup));

            _fixedTypeModel = typeModel.Compile();
        }

    }
}
