/*
 * Builds an ICloudVolumeImage from a volume image DTO, the core and agent GUIDs and an existing
 * ICloudRecoveryPoint. The owning recovery point therefore has to be created, for example through
 * ICloudRecoveryPointFactory, before any of its volume images.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using CDSCRD = Cloud.DRaaS.Common.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.CloudStorage
{
    public interface ICloudVolumeImageFactory
    {
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dto", Justification = "DTO is for data table entity")]
        ICloudVolumeImage Create(Guid coreId, Guid agentId, ICloudRecoveryPoint cloudRecoveryPoint, CDSCRD.VolumeImageDto volumeImageDto);
    }
}
