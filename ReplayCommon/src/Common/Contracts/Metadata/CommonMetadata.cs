using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "commonMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CommonMetadata
    {
    }
}
