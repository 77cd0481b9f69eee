using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Nas
{
    /// <summary>
    /// Where a block the storage does not hold yet is: its place in the keys of the request that asked (relative
    /// offset) and its block offset in the file.
    /// </summary>
    [DataContract]
    public class MissingBlockNumber
    {
        [DataMember]
        public uint RelativeOffset { get; set; }

        [DataMember]
        public ulong BlockOffset { get; set; }
    }
}
