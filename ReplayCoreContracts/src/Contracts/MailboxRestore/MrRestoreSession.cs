/*
 * A restore session made up of a Guid and a display name. The Guid keys the MAPI profile, address
 * book and removal calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mrRestoreSession", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrRestoreSession
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }
    }
}
