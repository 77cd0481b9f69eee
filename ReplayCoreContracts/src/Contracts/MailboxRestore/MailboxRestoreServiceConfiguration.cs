/*
 * Timeouts for loading, closing and disposing the mailbox restore host.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mailboxRestoreServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MailboxRestoreServiceConfiguration
    {
        /// <summary>
        /// Defaults are two minutes, thirty seconds and thirty seconds. DataContractSerializer does
        /// not run this constructor, so a deserialized instance holds only what the message
        /// carries, with TimeSpan.Zero for a missing member.
        /// </summary>
        public MailboxRestoreServiceConfiguration()
        {
            MailboxRestoreHostLoadingTimeout = TimeSpan.FromMinutes(2);
            MailboxRestoreHostCloseTimeout = TimeSpan.FromSeconds(30);
            MailboxRestoreHostDisposeTimeout = TimeSpan.FromSeconds(30);
        }

        [DataMember(Name = "mailboxRestoreHostLoadingTimeout")]
        public TimeSpan MailboxRestoreHostLoadingTimeout { get; set; }

        [DataMember(Name = "mailboxRestoreHostCloseTimeout")]
        public TimeSpan MailboxRestoreHostCloseTimeout { get; set; }

        [DataMember(Name = "mailboxRestoreHostDisposeTimeout")]
        public TimeSpan MailboxRestoreHostDisposeTimeout { get; set; }
    }
}
