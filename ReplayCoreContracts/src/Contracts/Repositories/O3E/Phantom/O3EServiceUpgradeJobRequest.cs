/*
 * A top-level serializable request naming a deploy session and the server twice, by id and by host
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Upgrades the O3E service on a server.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EServiceUpgradeJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public Guid DeploySessionId { get; set; }

        [DataMember]
        public Guid ServerId { get; set; }

        /// <summary>
        /// Kept beside ServerId; nothing here checks that the two name the same server.
        /// </summary>
        [DataMember]
        public string ServerHost { get; set; }
    }
}
