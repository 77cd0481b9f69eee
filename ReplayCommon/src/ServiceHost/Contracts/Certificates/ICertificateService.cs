using System.Security.Cryptography.X509Certificates;

namespace Replay.ServiceHost.Contracts.Certificates
{
    /// <summary>
    /// The Core's client certificate, and the certificates of the peers it trusts.
    /// </summary>
    public interface ICertificateService
    {
        /// <summary>
        /// The certificate with which the Core makes itself known to its peers; made on first use.
        /// </summary>
        X509Certificate2 GetClientCertificate();

        string GetClientCertificateThumbprint();

        string GetCertificateThumbprint(X509Certificate2 certificate);

        /// <summary>
        /// The certificate's public part as text.
        /// </summary>
        string SerializeCertificate(X509Certificate2 certificate);

        X509Certificate2 DeserializeCertificate(string serializedCertificate);

        /// <summary>
        /// Trusts a peer's certificate.
        /// </summary>
        void AddClientCertificateToServer(X509Certificate2 certificate);

        void RemoveCertificateByThumbprint(string thumbprint);

        /// <summary>
        /// Trusts the certificate where it is valid now, and returns it as text; null where it is not valid.
        /// </summary>
        string TrySaveValidCertificate(X509Certificate2 certificate);

        /// <summary>
        /// The trusted certificate of the thumbprint where it is valid now, else null.
        /// </summary>
        X509Certificate2 GetValidCertificateByThumbprintFromStorage(string thumbprint);
    }
}
