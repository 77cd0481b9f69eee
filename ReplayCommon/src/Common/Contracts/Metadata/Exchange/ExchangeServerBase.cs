using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// What the Exchange server of an agent and the Exchange components of a volume image share.
    /// </summary>
    [KnownType(typeof(ExchangeServer))]
    [DataContract(Name = "exchangeServerBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServerBase
    {
        [DataMember(Name = "platform", Order = 1)]
        public PeFilePlatform Platform { get; set; }
    }
}
