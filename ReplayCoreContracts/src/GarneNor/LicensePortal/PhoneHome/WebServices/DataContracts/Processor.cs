/*
 * One processor of a machine, listed in the ProcessorCollection of the core, agent and hypervisor
 * records.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.System;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "Processor", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class Processor
    {
        [DataMember]
        public ProcessorArchitecture Architecture { get; set; }

        /// <summary>
        /// Speed and the core and thread counts are all unchecked longs, so zero or negative values
        /// pass through as set.
        /// </summary>
        [DataMember]
        public long ClockSpeed { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public long NumberOfCores { get; set; }

        [DataMember]
        public long NumberOfThreads { get; set; }
    }
}
