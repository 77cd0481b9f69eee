using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email
{
    /// <summary>
    /// Asks for a sample alert e-mail, rendered with the given templates, to one address.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class SendTestEventEmailRequest
    {
        [DataMember]
        public EmailSettings EmailSettings { get; set; }

        [DataMember]
        public EmailAddress Address { get; set; }
    }
}
