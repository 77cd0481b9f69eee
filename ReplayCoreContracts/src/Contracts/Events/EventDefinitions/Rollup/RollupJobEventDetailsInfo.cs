/*
 * Serializable rollup job details that declare no members beyond a parameterless constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class RollupJobEventDetailsInfo : EventDetailsInfo
    {
        public RollupJobEventDetailsInfo()
        {
        }
    }
}
