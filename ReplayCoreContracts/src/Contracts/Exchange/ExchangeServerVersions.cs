using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// A set of Exchange server versions; each "More" value holds its version and every later one.
    /// </summary>
    [Flags]
    [DataContract(Name = "exchangeServerVersions", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ExchangeServerVersions
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Exchange2007 = 1,

        [EnumMember]
        Exchange2010 = 2,

        [EnumMember]
        Exchange2013 = 4,

        [EnumMember]
        Exchange2016 = 8,

        [EnumMember]
        Exchange2019 = 16,

        Exchange2016More = Exchange2016 | Exchange2019,

        Exchange2013More = Exchange2013 | Exchange2016More,

        Exchange2010More = Exchange2010 | Exchange2013More,

        Exchange2007More = Exchange2007 | Exchange2010More
    }
}
