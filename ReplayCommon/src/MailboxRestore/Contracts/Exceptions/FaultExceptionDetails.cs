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

        /// <summary>
        /// The assembly-qualified name of the exception's type, so the Core can throw the same type again.
        /// </summary>
        [DataMember]
        public string ExceptionType { get; set; }

        /// <summary>
        /// The MAPI error code (HRESULT) of a MAPI error, 0 for any other error.
        /// </summary>
        [DataMember]
        public int ErrorCode { get; set; }
    }
}
