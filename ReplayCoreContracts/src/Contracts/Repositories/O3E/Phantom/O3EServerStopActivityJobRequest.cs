using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Stops the jobs working on an O3E server and optionally unmounts its repositories.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class O3EServerStopActivityJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public Guid O3EServerId { get; set; }

        [DataMember]
        public string O3EServerHost { get; set; }

        [DataMember]
        public bool RepositoriesShouldBeUnmounted { get; set; }
    }
}
