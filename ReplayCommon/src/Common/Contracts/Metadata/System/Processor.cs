/*
 * Describes one processor of a machine as a data contract. The Order values serialize the five
 * members in a fixed sequence from 1 to 5.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.System
{
    [DataContract(Name = "processor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Processor
    {
        [DataMember(Name = "architecture", Order = 1)]
        public ProcessorArchitecture Architecture { get; set; }

        [DataMember(Name = "clockSpeed", Order = 2)]
        public long ClockSpeed { get; set; }

        [DataMember(Name = "description", Order = 3)]
        public string Description { get; set; }

        [DataMember(Name = "numberOfCores", Order = 4)]
        public ushort NumberOfCores { get; set; }

        [DataMember(Name = "numberOfThreads", Order = 5)]
        public ushort NumberOfThreads { get; set; }
    }
}
