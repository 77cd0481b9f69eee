using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Metadata
{
    [Serializable]
    [DataContract(Name = "accountMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AccountMetadata
    {
    }
}
