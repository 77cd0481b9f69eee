/*
 * SMTP server connection settings read and written through IEmailsService; a new instance starts
 * at port 25 with TimeoutSeconds at 60.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Emails
{
    /// <summary>
    /// The SMTP server through which the core sends e-mail.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/emails")]
    public class SmtpServerSettings
    {
        public const int DefaultPort = 25;
        public const int DefaultTimeoutSeconds = 60;

        /// <summary>
        /// DataContractSerializer does not run this constructor, so a stored payload without Port
        /// or TimeoutSeconds deserializes them as 0, not these defaults.
        /// </summary>
        public SmtpServerSettings()
        {
            Port = DefaultPort;
            TimeoutSeconds = DefaultTimeoutSeconds;
        }

        [DataMember]
        public string SmtpServer { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string From { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool UseSsl { get; set; }

        [DataMember]
        public int TimeoutSeconds { get; set; }
    }
}
