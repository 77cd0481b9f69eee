/*
 * Request for a mountability check of a recovery point's Exchange databases, on top of the shared
 * database-check fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Exchange;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    [DataContract(Name = "mountabilityCheckJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class MountabilityCheckJobRequest : DatabaseCheckJobRequestBase
    {
        /// <summary>
        /// Set when the check was forced rather than scheduled.
        /// </summary>
        [DataMember(Name = "isForced")]
        public bool IsForced { get; set; }
    }
}
