/*
 * Supplies the Core's own client certificate and stores the peer certificates it trusts, all as
 * files below one folder. The client certificate is read from client.pfx, created as a self-signed
 * certificate when that file is missing, and then cached for the life of the instance. Peer
 * certificates are written without private keys as "<thumbprint>.cer" files in the trusted
 * subfolder. Lookups by thumbprint return them only while the current time lies inside their
 * validity period.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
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

        /// <summary>
        /// Guards the cache and the files for this instance only; another instance on the same
        /// folder has its own lock.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _folder;
        /// <summary>
        /// Set on the first GetClientCertificate call and never cleared, so a client.pfx replaced
        /// afterwards is not read again by this instance.
        /// </summary>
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
                    // When the file is missing, a new certificate named after the machine is
                    // written first; an existing file is reused even if it has expired.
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
            // Only the public certificate in DER form is exported, so DeserializeCertificate
            // rebuilds a certificate without a private key.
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
                // A certificate already stored under the same thumbprint is overwritten.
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
            // Returns null for a missing certificate or one outside its validity period; otherwise
            // the certificate is stored and returned in the Base64 form of SerializeCertificate.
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
                // An expired stored certificate stays on disk and is only reported as absent.
                return IsValidNow(certificate) ? certificate : null;
            }
        }

        private string GetTrustedPath(string thumbprint)
        {
            // A thumbprint containing characters not allowed in file names, such as '/', yields no
            // path, so callers treat it as not stored.
            if (string.IsNullOrEmpty(thumbprint) || thumbprint.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return null;
            }

            // Upper-cased to match the uppercase hex of X509Certificate2.Thumbprint used when the
            // file was written, so "ab12" finds AB12.cer.
            return Path.Combine(_folder, TrustedFolderName, thumbprint.ToUpperInvariant() + ".cer");
        }

        private static bool IsValidNow(X509Certificate2 certificate)
        {
            var now = DateTime.Now;
            // Both ends are inclusive; NotBefore and NotAfter are given in local time, hence
            // DateTime.Now.
            return certificate.NotBefore <= now && now <= certificate.NotAfter;
        }

        // Built with BouncyCastle: Mono has no CertificateRequest, so the framework's own self-signing fails there.
        private static byte[] CreateSelfSignedCertificate(string name)
        {
            var random = new SecureRandom();
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keyPair = keyPairGenerator.GenerateKeyPair();

            var subject = new X509Name("CN=" + name);
            var generator = new X509V3CertificateGenerator();
            // The serial is random in the range 1 to long.MaxValue, so it is positive and fits in
            // 8 bytes.
            generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            // Starting a day back means a machine whose clock is behind by less than a day still
            // sees the certificate as valid; it then runs for ten years.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keyPair.Public);
            generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            // The private key and its certificate are stored as one PKCS#12 entry aliased by the
            // machine name, which the loader reads back as a certificate with its key.
            store.SetKeyEntry(name, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, new char[0], random);
                return stream.ToArray();
            }
        }
    }
}
