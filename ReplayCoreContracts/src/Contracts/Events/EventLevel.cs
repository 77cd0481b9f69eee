/*
 * The severity of an event. Because of EnumMember, each value is serialized by its member name,
 * and the numbers run from 0 (Information) to 5 (Panic).
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events
{
    [DataContract(Namespace = "http://replay.com/events")]
    public enum EventLevel
    {
        [EnumMember]
        Information = 0,

        [EnumMember]
        Warning = 1,

        [EnumMember]
        Error = 2,

        [EnumMember]
        Critical = 3,

        [EnumMember]
        System = 4,

        [EnumMember]
        Panic = 5
    }
}
