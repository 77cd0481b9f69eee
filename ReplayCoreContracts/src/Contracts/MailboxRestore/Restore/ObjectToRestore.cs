using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [DataContract(Name = "objectToRestore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ObjectToRestore
    {
    }
}
