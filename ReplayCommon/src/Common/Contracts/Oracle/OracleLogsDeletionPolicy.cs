using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Which archived logs a truncation deletes: those older than the retention policy, or all
    /// but the newest NumberArchiveFiles files.
    /// </summary>
    [DataContract(Name = "oracleLogsDeletionPolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleLogsDeletionPolicy
    {
        [EnumMember]
        ByRetentionPolicy,

        [EnumMember]
        ByNumberArchiveFiles
    }
}
