/*
 * A mutable holder that groups a volume image with a collection of SQL instances and a volume
 * group name, all settable from outside.
 */
namespace Replay.Core.Implementation.Sql
{
    using System.Diagnostics.CodeAnalysis;

    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Components.Sql;

    public class VolumeImageAttachabilityInfo
    {
        public IVolumeImage VolumeImage { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Need to set it from outside for simplification")]
        public InstancesCollection SqlInstances { get; set; }

        public string VolumeGroupName { get; set; }
    }
}
