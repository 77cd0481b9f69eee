/*
 * A top-level request to restart a server. It derives from BackgroundJobRequest, whereas
 * O3EServerRestartActionJobRequest derives from ChildBackgroundJobRequest.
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
    /// Restarts an O3E server and remounts its repositories.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EServerRestartJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The only value sent, so it alone must identify the server.
        /// </summary>
        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }
    }
}
