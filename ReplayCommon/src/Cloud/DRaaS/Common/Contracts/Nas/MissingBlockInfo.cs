using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Nas
{
    /// <summary>
    /// A block whose key the storage does not know: its data has to be written.
    /// </summary>
    [DataContract]
    public class MissingBlockInfo
    {
        [DataMember]
        public MissingBlockNumber BlockNumber { get; set; }
    }
}
