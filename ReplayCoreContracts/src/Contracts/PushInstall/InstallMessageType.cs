/*
 * Each message kind has an explicit number from 0 to 7, so reordering the members leaves their
 * numeric values unchanged. On the wire, data-contract enums travel by their EnumMember names.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// The kind of a progress message of an agent deploy.
    /// </summary>
    [DataContract(Name = "installMessageType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum InstallMessageType
    {
        [EnumMember]
        Log = 0,

        [EnumMember]
        UserMessage = 1,

        [EnumMember]
        Warning = 2,

        [EnumMember]
        TraceError = 3,

        [EnumMember]
        ExceptionThrown = 4,

        [EnumMember]
        RebootRequired = 5,

        [EnumMember]
        RestartRequired = 6,

        [EnumMember]
        Ok = 7,
    }
}
