/*
 * The general snapshot response plus one extra member, a server error serialized as
 * warningException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.HyperV.Transfer
{
    [DataContract(Name = "takeSnapshotHyperVResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TakeSnapshotHyperVResponse : TakeSnapshotResponse
    {
        /// <summary>
        /// Being a ServerError rather than an exception type, it travels as plain data inside the
        /// response.
        /// </summary>
        [DataMember(Name = "warningException")]
        public WCFClientBase.ServerError WarningException { get; set; }
    }
}
