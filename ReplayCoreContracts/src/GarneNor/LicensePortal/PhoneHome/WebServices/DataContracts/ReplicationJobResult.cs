/*
 * Outcome of a replication job: the base job fields plus the agents involved, the amount of data
 * transmitted and the target Core.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "replicationJobResult", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class ReplicationJobResult : CoreJobExecutionResult
    {
        /// <summary>
        /// AgentGuid holds a list despite its singular name. TargetCoreGuid is nullable, like the
        /// base SourceCoreGuid, so either Core may be absent.
        /// </summary>
        [DataMember(Name = "agentGuid")]
        public List<Guid> AgentGuid { get; set; }

        [DataMember(Name = "transmittedData")]
        public ulong TransmittedData { get; set; }

        [DataMember(Name = "targetCoreGuid")]
        public Guid? TargetCoreGuid { get; set; }
    }
}
