/*
 * Driver state of a volume as a data contract: an id, enabled and clean flags, the current and
 * previous epoch numbers, and an optional restored epoch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "driverMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriverMetadata
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        [DataMember(Name = "isClean")]
        public bool IsClean { get; set; }

        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }

        /// <summary>
        /// Nullable, so a missing restored epoch is told apart from epoch 0.
        /// </summary>
        [DataMember(Name = "restoredEpochNumber")]
        public uint? RestoredEpochNumber { get; set; }
    }
}
