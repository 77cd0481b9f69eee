using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Replay.Core.Contracts.CloudCommunication
{
    /// <summary>
    /// The client certificate with which this Core authenticates to the vendor cloud.
    /// </summary>
    public interface ICloudCertificateService
    {
        X509Certificate2 GetCloudCertificate(CancellationToken cancellationToken);
    }
}
