/*
 * A serializable child-job request with the same three configurations and OpenExisting flag as
 * O3EPhantomCreateRepositoryJobRequest, but without credentials or deploy settings.
 * RegisterRepositoryJobRequest has the same shape, with types taken from the non-Phantom O3E
 * namespaces.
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
    /// Registers an O3E repository with the Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EPhantomRegisterRepositoryJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public O3ERepositoryConfiguration RepositoryConfiguration { get; set; }

        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }

        [DataMember]
        public O3ESecurityConfiguration SecurityConfiguration { get; set; }

        /// <summary>
        /// Same meaning as the flag on the create request that shares these configurations.
        /// </summary>
        [DataMember]
        public bool OpenExisting { get; set; }
    }
}
