using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Rollback
{
    /// <summary>
    /// The request of the child job that restores one volume or disk of a restore.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class ChildRollbackJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public RollbackTarget Target { get; set; }

        [DataMember]
        public string SourceName { get; set; }

        [DataMember]
        public ulong UsedCapacity { get; set; }

        /// <summary>
        /// Asks the parent job for the agent's current status of this volume or disk.
        /// </summary>
        public Func<Replay.Agent.Contracts.Rollback.ChildRollbackStatus> UpdateStatusDelegate { get; set; }
    }
}
