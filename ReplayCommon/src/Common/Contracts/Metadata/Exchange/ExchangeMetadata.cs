using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The Exchange part of an agent's metadata.
    /// </summary>
    [DataContract(Name = "exchangeMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeMetadata
    {
        [DataMember(Name = "isExchangeInstalled", Order = 1)]
        public bool IsExchangeInstalled { get; set; }

        [DataMember(Name = "exchangeServer", Order = 2)]
        public ExchangeServer ExchangeServer { get; set; }

        /// <summary>
        /// Set when the agent could not read its Exchange metadata.
        /// </summary>
        [DataMember(Name = "errorDetails", Order = 3)]
        public WCFClientBase.ServerError ErrorDetails { get; set; }

        /// <summary>
        /// Whether the server runs a version that the Core can protect and check.
        /// </summary>
        public bool IsSupportedVersion
        {
            get
            {
                if (ExchangeServer == null)
                {
                    return false;
                }

                switch (ExchangeServer.Version)
                {
                    case ExchangeServerVersion.Exchange2007:
                    case ExchangeServerVersion.Exchange2010:
                    case ExchangeServerVersion.Exchange2013:
                    case ExchangeServerVersion.Exchange2016:
                    case ExchangeServerVersion.Exchange2019:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Whether the server runs on a supported platform: 32-bit Exchange (2007 only) is not.
        /// </summary>
        public bool IsSupportedPlatform
        {
            get { return ExchangeServer != null && ExchangeServer.Platform != PeFilePlatform.I386; }
        }

        /// <summary>
        /// Whether the server is part of an Exchange cluster.
        /// </summary>
        public bool HasCluster
        {
            get { return ExchangeServer != null && ExchangeServer.ClusterType != ExchangeClusterType.Standalone; }
        }
    }
}
