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
        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public string AgentDisplayName { get; set; }
    }
}
