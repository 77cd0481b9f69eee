using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Hosting;

namespace Replay.ServiceHost.Implementation.Certificates
{
    /// <summary>
    /// Keeps the Core's client certificate and the trusted certificates of its peers in the
    /// certificates folder of the data folder.
    /// </summary>
    public class CertificateService : ICertificateService
    {
        private const string ClientCertificateFileName = "client.pfx";
        private const string TrustedFolderName = "trusted";

        private readonly object _sync = new object();
        private readonly string _folder;
        private X509Certificate2 _clientCertificate;

        public CertificateService(IServiceHost serviceHost)
            : this(Path.Combine(serviceHost.Configuration.DataFolder, "certificates"))
        {
        }

        public CertificateService(string folder)
        {
            _folder = folder;
        }

        public X509Certificate2 GetClientCertificate()
        {
            lock (_sync)
            {
                if (_clientCertificate == null)
                {
                    var path = Path.Combine(_folder, ClientCertificateFileName);
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(_folder);
                        File.WriteAllBytes(path, CreateSelfSignedCertificate(Environment.MachineName));
                    }

                    _clientCertificate = new X509Certificate2(File.ReadAllBytes(path), string.Empty, X509KeyStorageFlags.Exportable);
                }

                return _clientCertificate;
            }
        }

        public string GetClientCertificateThumbprint()
        {
            return GetClientCertificate().Thumbprint;
        }

        public string GetCertificateThumbprint(X509Certificate2 certificate)
        {
            return certificate.Thumbprint;
        }

        public string SerializeCertificate(X509Certificate2 certificate)
        {
            return Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
        }

        public X509Certificate2 DeserializeCertificate(string serializedCertificate)
        {
            return new X509Certificate2(Convert.FromBase64String(serializedCertificate));
        }

        public void AddClientCertificateToServer(X509Certificate2 certificate)
        {
            lock (_sync)
            {
                var folder = Path.Combine(_folder, TrustedFolderName);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, certificate.Thumbprint + ".cer"), certificate.Export(X509ContentType.Cert));
            }
        }

        public void RemoveCertificateByThumbprint(string thumbprint)
        {
            lock (_sync)
            {
                var path = GetTrustedPath(thumbprint);
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        public string TrySaveValidCertificate(X509Certificate2 certificate)
        {
            if (certificate == null || !IsValidNow(certificate))
            {
                return null;
            }

            AddClientCertificateToServer(certificate);
            return SerializeCertificate(certificate);
        }

        public X509Certificate2 GetValidCertificateByThumbprintFromStorage(string thumbprint)
        {
            lock (_sync)
            {
                var path = GetTrustedPath(thumbprint);
                if (path == null || !File.Exists(path))
                {
                    return null;
                }

                var certificate = new X509Certificate2(File.ReadAllBytes(path));
                return IsValidNow(certificate) ? certificate : null;
            }
        }

        private string GetTrustedPath(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint) || thumbprint.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return null;
            }

            return Path.Combine(_folder, TrustedFolderName, thumbprint.ToUpperInvariant() + ".cer");
        }

        private static bool IsValidNow(X509Certificate2 certificate)
        {
            var now = DateTime.Now;
            return certificate.NotBefore <= now && now <= certificate.NotAfter;
        }

        private static byte[] CreateSelfSignedCertificate(string name)
        {
            using (var key = RSA.Create())
            {
                key.KeySize = 2048;
                var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    return certificate.Export(X509ContentType.Pfx, string.Empty);
                }
            }
        }
    }
}
