using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Exceptions
{
    /// <summary>
    /// The detail of a fault that the mailbox restore host sends: its message, and the same in the culture of the Core.
    /// </summary>
    [DataContract(Name = "FaultExceptionDetails", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
    public class FaultExceptionDetails
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string LocalizedExceptionMessage { get; set; }
    }
}
