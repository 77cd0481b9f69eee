using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// The phase that switching an Oracle database to ARCHIVELOG mode reached on the agent.
    /// </summary>
    [DataContract(Name = "enableArchiveLogModeState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum EnableArchiveLogModeState
    {
        [EnumMember]
        NotStarted = 0,

        [EnumMember]
        ShutdownDatabase = 1,

        [EnumMember]
        StartupMount = 2,

        [EnumMember]
        AlterDatabaseArchiveLog = 3,

        [EnumMember]
        OpenDatabase = 4,

        [EnumMember]
        Completed = 5
    }
}
