/*
 * Bundles into one top-level serializable job request what it takes to create or open a Phantom
 * O3E repository. It holds the repository, server and security configurations and the credentials,
 * plus flags that choose which steps run. The three configuration types come from the Phantom
 * contract namespaces imported above.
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
    /// Creates or opens an O3E repository, deploying the O3E service first when asked.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EPhantomCreateRepositoryJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public O3ERepositoryConfiguration RepositoryConfiguration { get; set; }

        [DataMember]
        public O3EServerConfiguration ServerConfiguration { get; set; }

        [DataMember]
        public O3ESecurityConfiguration SecurityConfiguration { get; set; }

        /// <summary>
        /// Present only here; the register request built from the same configurations has no
        /// credentials.
        /// </summary>
        [DataMember]
        public O3ECredentials O3ECredentials { get; set; }

        /// <summary>
        /// When true, an existing repository is opened rather than a new one created; the register
        /// request has the same flag.
        /// </summary>
        [DataMember]
        public bool OpenExisting { get; set; }

        /// <summary>
        /// False unless set, since no default is given.
        /// </summary>
        [DataMember]
        public bool ShouldLoadRecoveryPoints { get; set; }

        /// <summary>
        /// Same type as the DeploySessionId of O3EServiceDeployJobRequest.
        /// </summary>
        [DataMember]
        public Guid DeploymentSessionId { get; set; }

        /// <summary>
        /// False unless set, so by default no deploy step is asked for.
        /// </summary>
        [DataMember]
        public bool IsDeployRequired { get; set; }

        /// <summary>
        /// Defaults to false like the other flags, since the class sets no values.
        /// </summary>
        [DataMember]
        public bool ReinstallWithDataLossRequired { get; set; }
    }
}
