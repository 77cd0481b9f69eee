namespace Replay.Core.Implementation.ApplicationSupport
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Exchange;

    /// <summary>
    /// Reads Exchange metadata inside an agentless virtual machine, through a connection to its guest.
    /// </summary>
    public interface IRemoteExchangeMetadataService
    {
        /// <summary>
        /// Starts reading the Exchange metadata of the guest.
        /// </summary>
        /// <param name="hostName">The guest's host name or address.</param>
        /// <param name="guestAddresses">Every address of the guest.</param>
        /// <param name="metadataCredentials">The guest credentials.</param>
        Task<ExchangeMetadata> GetExchangeMetadataAsync(string hostName, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials);
    }
}
