/*
 * Lists the states a recovery USB key creation can be in, from never started through running to
 * completion, cancellation and the specific failures. No member has an explicit value, so each is
 * numbered by position from 0. NeverCreated is therefore the default, and a new
 * CreateBmrUsbKeyDetails reads NeverCreated until State is set.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// Where the creation of the recovery USB key stands.
    /// </summary>
    [DataContract(Name = "createBmrUsbKeyState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum CreateBmrUsbKeyState
    {
        [EnumMember]
        NeverCreated,

        [EnumMember]
        Running,

        [EnumMember]
        InProgress,

        [EnumMember]
        Completed,

        [EnumMember]
        Failed,

        [EnumMember]
        Canceled,
        [EnumMember]
        NoUsbFound,
        [EnumMember]
        FailedToFormat,
        [EnumMember]
        DoesntSupportStreamSkipMode,
        [EnumMember]
        LowSpace,
        [EnumMember]
        EmptyDetails,
        [EnumMember]
        WindowsBmrNotInstalled
    }
}
