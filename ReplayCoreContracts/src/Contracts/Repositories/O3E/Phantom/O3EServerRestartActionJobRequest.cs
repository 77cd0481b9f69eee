/*
 * The child-job form of a server restart. It and O3EServerRestartJobRequest both carry only the
 * server configuration and differ only in their base class.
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
    /// Restarts the O3E service on its host.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EServerRestartActionJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// Nothing here checks it for null.
        /// </summary>
        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }
    }
}
