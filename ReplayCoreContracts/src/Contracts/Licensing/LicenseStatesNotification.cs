using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// A notification about the licence state of the Core or of one agent.
    /// </summary>
    [DataContract(Name = "licenseStatesNotification", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LicenseStatesNotification
    {
        [DataMember(Name = "kind")]
        public LicenseKind Kind { get; set; }

        [DataMember(Name = "level")]
        public LicenseNotificationLevel Level { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "notificationType")]
        public LicenseNotificationType NotificationType { get; set; }

        /// <summary>
        /// Gets or sets the id of the agent for an agent notification; null for the Core.
        /// </summary>
        [DataMember(Name = "agentId")]
        public string AgentId { get; set; }
    }
}
