/*
 * Data-contract enum for whether a file exists; FileInformation carries it as fileStatus.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    [DataContract(Name = "fileStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum FileStatus
    {
        [EnumMember]
        NotExist,

        [EnumMember]
        Exist
    }
}
