/*
 * Serializable remount error details. The machine and job ids arrive through the remount base.
 * ErrorMessage is taken by no constructor, so callers set it after construction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class UnspecifiedRemountErrorEventDetailsInfo : RemountEventDetailsInfo
    {
        public UnspecifiedRemountErrorEventDetailsInfo()
        {
        }

        public UnspecifiedRemountErrorEventDetailsInfo(Guid agentId, Guid jobId)
            : base(agentId, jobId)
        {
        }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
