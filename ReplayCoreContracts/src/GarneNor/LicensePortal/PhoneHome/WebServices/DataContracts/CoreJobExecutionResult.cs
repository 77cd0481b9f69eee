/*
 * Base contract for the outcome of one background job, listed in
 * CoreExtendedMetadata.CoreJobExecutionResults; ReplicationJobResult and TransferJobResult extend
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "coreJobExecutionResult", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class CoreJobExecutionResult
    {
        /// <summary>
        /// Each member sets a camel-case Name, so renaming a property leaves the wire element
        /// unchanged, while changing a Name value changes what the service receives.
        /// </summary>
        [DataMember(Name = "jobGuid")]
        public Guid JobGuid { get; set; }

        [DataMember(Name = "sourceCoreGuid")]
        public Guid? SourceCoreGuid { get; set; }

        [DataMember(Name = "jobType")]
        public BackgroundJobType JobType { get; set; }

        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }

        [DataMember(Name = "state")]
        public StateEnum State { get; set; }
    }
}
