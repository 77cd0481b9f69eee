/*
 * A serializable child-job request with the same members as
 * O3EPhantomRegisterRepositoryJobRequest. Its configuration types come from the non-Phantom O3E
 * namespaces imported above.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Registers an O3E repository with the Core.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RegisterRepositoryJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public O3ERepositoryConfiguration RepositoryConfiguration { get; set; }

        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }

        [DataMember]
        public O3ESecurityConfiguration SecurityConfiguration { get; set; }

        /// <summary>
        /// False unless set, since the class gives no default.
        /// </summary>
        [DataMember]
        public bool OpenExisting { get; set; }
    }
}
