/*
 * Exposes a stored volume image's identity, timing and application flags to the base
 * recovery-point type by reading them from an injected header holder instead of keeping copies.
 * Most properties read the light header, while the component list and host name read the full
 * header. Every getter asks the holder again, so nothing is cached in this class and each value is
 * whatever the holder returns at that moment. Setting Header writes through the same holder.
 */
#define CODE_ANALYSIS
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Implementation.Repositories;


namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// SuppressMessageAttribute is conditional on CODE_ANALYSIS, which is why that symbol is
    /// defined at the top of the file; without it this attribute is dropped from the build.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "I don't think it will be confusing; they pertain to very different areas of the code")]
    public class VolumeImage : VolumeImageInternal
    {
        /// <summary>
        /// The only state this class adds to its base, and the sole source of every header value
        /// below.
        /// </summary>
        private readonly IVolumeImageHeaderHolder _volumeImageHeaderHolder;

        public VolumeImage(
            IImplementationDependentVolumeSnapshot volumeSnapshot,
	        RepositorySummaryInfo repository,
	        AgentAssociation agentAssociation,
            IVolumeImageHeaderHolder volumeImageHeaderHolder,
            IWhiteLabelingService whiteLabelingService,
	        IVolumeImageRepositoryMonitor repositoryStatusMonitor
            )
            : base(
                volumeSnapshot,
                repository,
                agentAssociation,
                whiteLabelingService,
                repositoryStatusMonitor)
        {
            _volumeImageHeaderHolder = volumeImageHeaderHolder;
        }

        public override Guid DriverVolumeId
        {
            get { return HeaderLight.ReplayInfo.Id; }
        }

        public override uint EpochNumber
        {
            get { return HeaderLight.ReplayInfo.Number; }
        }

        /// <summary>
        /// Comes from PreviousImageNumber in the header, so this name and that field refer to the
        /// same stored number.
        /// </summary>
        public override uint PreviousEpochNumber
        {
            get { return HeaderLight.ReplayInfo.PreviousImageNumber; }
        }

        /// <summary>
        /// Unlike most neighbouring properties this needs the full header, so each read fetches the
        /// complete header from the holder.
        /// </summary>
        public override VolumeImageComponents VolumeImageComponents
        {
            get { return Header.VolumeImageComponents; }
        }

        public override ShadowCopyType ShadowCopyType
        {
            get { return HeaderLight.ReplayInfo.ShadowCopyType; }
        }

        public override DateTime UtcCreatedTimestamp
        {
            get { return HeaderLight.ReplayInfo.UtcTimestamp; }
        }

        public override VolumeName VolumeName
        {
            get { return HeaderLight.Name; }
        }

        public override string VolumeDisplayName
        {
            get { return HeaderLight.DisplayName; }
        }

        public override string ProtectionGroupName
        {
            get { return HeaderLight.ReplayInfo.ProtectionGroupName; }
        }

        public override VolumeNameCollection DependentVolumeNames
        {
            get { return HeaderLight.ReplayInfo.DependentVolumeNames; }
        }

        /// <summary>
        /// Also reads the full header on every call and takes the host from the metadata stored
        /// inside it.
        /// </summary>
        public override string HostName
        {
            get { return Header.Metadata.HostName; }
        }

        public override VolumeImageHeader Header
        {
            // Reads go through the holder each time, so a get after a set returns whatever the
            // holder reads back.
            get { return _volumeImageHeaderHolder.ReadVolumeImageHeader(); }
            set { _volumeImageHeaderHolder.WriteVolumeImageHeader(value); }
        }

        public override VolumeImageHeaderLight HeaderLight
        {
            get { return _volumeImageHeaderHolder.ReadVolumeImageHeaderLight(); }
        }



        public override bool HasExchangeMetadata {
            get
            {
                // True only when Exchange metadata exists, reports Exchange as installed and
                // carries no error details. The && order makes the null test run before the fields
                // are dereferenced. For example, installed with ErrorDetails set gives false.
                return 
                    Metadata.ExchangeMetadata != null
                    && Metadata.ExchangeMetadata.IsExchangeInstalled
                    && Metadata.ExchangeMetadata.ErrorDetails == null;
            }
        }

        public override bool HasSqlMetadata {
            get
            {
                // Unlike the Exchange check, no error details are considered; non-null metadata
                // that reports an installed server is enough.
                return Metadata.SqlMetadata != null
                    && Metadata.SqlMetadata.IsSqlServerInstalled;
            }
        }

        public override bool HasOracleMetadata {
            get
            {
                return Metadata.OracleMetadata != null
                    && Metadata.OracleMetadata.IsOracleServerInstalled;
            }
        }
    }
}
