using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The kind of an Exchange mail store.
    /// </summary>
    [DataContract(Name = "mailStoreType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MailStoreType
    {
        [EnumMember]
        Private = 0,

        [EnumMember]
        Public = 1
    }
}
