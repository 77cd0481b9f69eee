using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// A deduplication job running on the agent.
    /// </summary>
    [DataContract(Name = "deduplicationJobInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeduplicationJobInfo
    {

    }
}
