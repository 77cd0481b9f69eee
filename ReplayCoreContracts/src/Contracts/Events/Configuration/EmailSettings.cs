/*
 * Carries the e-mail on/off switch and the subject and body templates of alert e-mails, which use
 * angle-bracket placeholders such as <hostName> and <message>.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// The templates of alert e-mails and whether e-mails are sent at all.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class EmailSettings
    {
        public const string DefaultSubjectTemplate = "<hostName> <level>: <message>";

        /// <summary>
        /// Puts each labelled placeholder on its own CRLF-separated line.
        /// </summary>
        public const string DefaultBodyTemplate = "Core: <hostName>\r\nDate/Time: <localTimestamp>\r\nLevel: <level>\r\nMessage: <message>\r\nDescription: <description>";

        public EmailSettings()
        {
            // Fills both templates with the defaults. EnableEmailNotifications stays false until
            // it is set.
            SubjectTemplate = DefaultSubjectTemplate;
            BodyTemplate = DefaultBodyTemplate;
        }

        [DataMember]
        public bool EnableEmailNotifications { get; set; }

        [DataMember]
        public string SubjectTemplate { get; set; }

        [DataMember]
        public string BodyTemplate { get; set; }
    }
}
