/*
 * Asks for a rollup job under a given job id, carrying the granularity cells that go with it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "startRemoteRollupRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StartRemoteRollupRequest
    {
        /// <summary>
        /// The retention cells are added as the request is built.
        /// </summary>
        public StartRemoteRollupRequest()
        {
            // DataContractSerializer skips this constructor, so a received message without this
            // member leaves the collection null.
            GranularityCells = new GranularityCellsCollection();
        }

        [DataMember(Name = "jobId")]
        public Guid JobId { get; set; }


        [DataMember(Name = "granularityCells")]
        public GranularityCellsCollection GranularityCells { get; set; }
    }
}
