using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    /// <summary>
    /// What a restore of several databases does after an error in one: go on with the next, or stop.
    /// </summary>
    [DataContract(Name = "errorHandlingMode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ErrorHandlingMode
    {
        [EnumMember]
        ContinueOnError,

        [EnumMember]
        StopOnError
    }
}
