using System.Security.Cryptography.X509Certificates;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Communication.Wcf
{
    /// <summary>
    /// Creates client channels to one service contract of the vendor cloud.
    /// </summary>
    public interface ICloudChannelFactory<out TCloudService>
        where TCloudService : class, ICloudService
    {
        /// <summary>
        /// A channel that does not present a client certificate.
        /// </summary>
        TCloudService CreateChannel();

        /// <summary>
        /// A channel that authenticates with the given client certificate.
        /// </summary>
        TCloudService CreateChannel(X509Certificate2 clientCertificate);
    }
}
