/*
 * Groups the core's alerting policy and its e-mail settings into one serializable settings object.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class CoreAlertsSettings
    {
        private AlertingPolicy _coreAlertingPolicy;
        private EmailSettings _emailSettings;

        [DataMember]
        public AlertingPolicy CoreAlertingPolicy
        {
            // Both getters create a default instance on first read, so neither property ever
            // returns null. A new EmailSettings starts with the default templates.
            get { return _coreAlertingPolicy ?? (_coreAlertingPolicy = new AlertingPolicy()); }
            set { _coreAlertingPolicy = value; }
        }

        [DataMember]
        public EmailSettings EmailSettings
        {
            get { return _emailSettings ?? (_emailSettings = new EmailSettings()); }
            set { _emailSettings = value; }
        }
    }
}
