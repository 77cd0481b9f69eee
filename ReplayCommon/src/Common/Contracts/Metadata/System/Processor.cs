using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.System
{
    [DataContract(Name = "processor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Processor
    {
        [DataMember(Name = "architecture")]
        public ProcessorArchitecture Architecture { get; set; }

        [DataMember(Name = "clockSpeed")]
        public long ClockSpeed { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "numberOfCores")]
        public ushort NumberOfCores { get; set; }

        [DataMember(Name = "numberOfThreads")]
        public ushort NumberOfThreads { get; set; }
    }
}
