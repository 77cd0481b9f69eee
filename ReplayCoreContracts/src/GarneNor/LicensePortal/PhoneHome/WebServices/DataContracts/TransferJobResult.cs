/*
 * Outcome of a transfer job: the base job fields plus one agent id and the amount of data
 * transmitted. ReplicationJobResult, by contrast, lists several agents and a target Core.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "transferJobResult", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class TransferJobResult : CoreJobExecutionResult
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "transmittedData")]
        public ulong TransmittedData { get; set; }
    }
}
