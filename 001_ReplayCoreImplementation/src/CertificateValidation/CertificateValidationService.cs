/*
 * Installs a process-wide server certificate callback that loosens checks only for connections it
 * attributes to the license portal. The portal's host name is read once, at construction, from the
 * base URI of a freshly created phone-home client. For an HttpWebRequest to exactly that host, or
 * for any SmtpClient sender, a chain whose statuses are all NoError or NotTimeValid is accepted,
 * so an expired or not-yet-valid certificate passes. Every other connection, and every connection
 * when the host is null or empty, passes only with no policy errors at all.
 */
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Replay.Core.Contracts.CertificateValidation;
using Replay.Core.Implementation.Licensing;

namespace Replay.Core.Implementation.CertificateValidation
{
    public class CertificateValidationService : ICertificateValidationService
    {
        private readonly string _licensePortalHost;

        public CertificateValidationService(IPhoneHomeClientFactory phoneHomeClientFactory)
        {
            IPhoneHomeClient client = phoneHomeClientFactory.Create();
            var licensePortalHost = client.BaseUri.Host;
            client.Close();

            _licensePortalHost = licensePortalHost;
        }

        public void SetupCertificateValidation()
        {
            ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
        }

        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (!string.IsNullOrEmpty(_licensePortalHost) && CheckSenderType(sender))
            {
                if (chain.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NotTimeValid && s.Status != X509ChainStatusFlags.NoError).Any())
                {
                    return false;
                }

                // Chain errors are masked out because the status scan above already judged them,
                // while a name mismatch or missing remote certificate still rejects; e.g.
                // ChainErrors alone gives true, ChainErrors plus NameMismatch gives false.
                return (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private bool CheckSenderType(object sender)
        {
            HttpWebRequest httpWebRequest = sender as HttpWebRequest;
            if (httpWebRequest != null)
            {
                return httpWebRequest.Address.Host == _licensePortalHost;
            }

            SmtpClient smtpClient = sender as SmtpClient;
            return smtpClient != null;
        }
    }
}
