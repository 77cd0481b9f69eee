/*
 * Holds one volume on a target disk: its name, optional driver identifier and capacity.
 */
using Replay.Common.Contracts.Metadata.Storage;
using System;

namespace Replay.Core.Implementation.Rollback.Partitioning
{
    public sealed class TargetVolume
    {
        public VolumeName Name { get; set; }
        public Guid? DriverId { get; set; }

        public UInt64 Capacity { get; set; }
    }
}
