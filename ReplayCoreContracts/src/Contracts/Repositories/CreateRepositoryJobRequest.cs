/*
 * A job request bundling the O3E repository, server and security configuration with credentials,
 * plus two flags, OpenExisting and ShouldLoadRecoveryPoints. All six members are data contract
 * members and default to null or false.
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
    /// Creates or opens an O3E repository.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class CreateRepositoryJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public O3ERepositoryConfiguration RepositoryConfiguration { get; set; }

        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }

        [DataMember]
        public O3ESecurityConfiguration SecurityConfiguration { get; set; }

        [DataMember]
        public O3ECredentials O3ECredentials { get; set; }

        /// <summary>
        /// Stays false unless set, because the serializer leaves a missing bool at its default.
        /// </summary>
        [DataMember]
        public bool OpenExisting { get; set; }

        [DataMember]
        public bool ShouldLoadRecoveryPoints { get; set; }
    }
}
