using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    /// <summary>
    /// Where restored mail goes: back to the mailboxes, into one PST file, or into a PST file per mailbox.
    /// </summary>
    [DataContract(Name = "restoreDestination", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum RestoreDestination
    {
        [EnumMember]
        ActiveDirectory,

        [EnumMember]
        Pst,

        [EnumMember]
        SeparatePst
    }
}
