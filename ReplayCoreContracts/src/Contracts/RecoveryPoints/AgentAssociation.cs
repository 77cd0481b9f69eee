namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The agent a volume image belongs to.
    /// </summary>
    [DataContract]
    public class AgentAssociation
    {
        [DataMember(Order = 1)]
        public Guid AgentId { get; set; }

        [DataMember(Order = 2)]
        public string AgentDisplayName { get; set; }
    }
}
