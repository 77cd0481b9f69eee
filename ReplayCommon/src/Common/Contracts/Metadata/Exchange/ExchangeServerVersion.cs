using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The version of an Exchange server; some versions go by two names.
    /// </summary>
    [DataContract(Name = "exchangeServerVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ExchangeServerVersion
    {
        [EnumMember]
        Unknown = 0,
        Undefined = Unknown,
        None = Unknown,

        [EnumMember]
        Exchange2007 = 8,
        Exchange_2007 = Exchange2007,
        Exchange80 = Exchange2007,

        [EnumMember]
        Exchange2010 = 14,

        [EnumMember]
        Exchange2013 = 15,

        [EnumMember]
        Exchange2016 = 16,

        [EnumMember]
        Exchange2019 = 19
    }
}
