using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Deploys or reinstalls the O3E service of a deploy session.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EServiceDeployJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public Guid DeploySessionId { get; set; }
    }
}
