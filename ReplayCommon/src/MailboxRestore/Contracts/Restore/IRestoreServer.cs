using System;
using System.ServiceModel;
using MailboxRestore.Contracts.Exceptions;

namespace MailboxRestore.Contracts.Restore
{
    /// <summary>
    /// The contract of a restore server: the process (MailboxRestore.Restore.Server.exe) that runs as the user of
    /// a restore session and calls MAPI for it. It listens on RestoreServerInstance.GetAddress of its id.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Restore")]
    public interface IRestoreServer
    {
        /// <summary>
        /// Returns whether the server found and loaded MAPI (an Outlook or MAPI/CDO install).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultExceptionDetails))]
        bool IsMapiLoaded();

        [OperationContract]
        [FaultContract(typeof(FaultExceptionDetails))]
        MapiProfile[] GetMapiProfiles();

        [OperationContract]
        [FaultContract(typeof(FaultExceptionDetails))]
        AddressBookMailbox[] GetMailboxesFromAddressBook(MapiProfile profile);
    }
}
