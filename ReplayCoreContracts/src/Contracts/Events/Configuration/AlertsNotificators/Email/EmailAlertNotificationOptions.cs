/*
 * Holds the To, CC and BCC recipient lists for alert e-mails as serializable members, on top of
 * the shared notification-method options.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email
{
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class EmailAlertNotificationOptions : AlertNotificationMethodOptionsBase
    {
        private EmailAddressesCollection _to;
        private EmailAddressesCollection _cc;
        private EmailAddressesCollection _bcc;

        [DataMember]
        public EmailAddressesCollection To
        {
            // Each of the three getters creates an empty list on first read, so callers can add
            // recipients without null checks. Setting null makes the next read create a fresh
            // empty list.
            get { return _to ?? (_to = new EmailAddressesCollection()); }
            set { _to = value; }
        }

        [DataMember]
        public EmailAddressesCollection CC
        {
            get { return _cc ?? (_cc = new EmailAddressesCollection()); }
            set { _cc = value; }
        }

        [DataMember]
        public EmailAddressesCollection BCC
        {
            get { return _bcc ?? (_bcc = new EmailAddressesCollection()); }
            set { _bcc = value; }
        }
    }
}
