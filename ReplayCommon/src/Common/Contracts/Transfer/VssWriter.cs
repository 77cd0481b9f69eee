using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Transfer
{
    /// <summary>
    /// A VSS writer that a protected machine reports.
    /// </summary>
    [DataContract(Name = "vssWriter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VssWriter
    {
        [DataMember(Name = "writerId")]
        public Guid WriterId { get; set; }

        [DataMember(Name = "writerName")]
        public string WriterName { get; set; }
    }
}
