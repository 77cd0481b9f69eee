/*
 * Turns a recovery point DTO from the aliased cloud recovery point contracts into an
 * ICloudRecoveryPoint, giving the cloud storage code its own object in place of the raw data
 * record.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.CloudStorage;
using CDSCRD = Cloud.DRaaS.Common.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.CloudStorage
{
    public interface ICloudRecoveryPointFactory
    {
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dto", Justification = "DTO is for data table entity")]
        ICloudRecoveryPoint Create(CDSCRD.RecoveryPointDto recoveryPointDto);
    }
}
