/*
 * Checks whether the current core may open a repository, following the protection method in its
 * stored security info: a license check, a passphrase check, or both. The license check asks the
 * license service to validate the stored portal core id. The passphrase check tries to decrypt the
 * stored key data and treats a cryptographic failure as a wrong passphrase. Every failure surfaces
 * as O3ERepositoryCoreAuthenticationException, and success returns nothing.
 */
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Logging;
using Replay.Common.Contracts.Encryption;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal class O3ERepositoryCoreAuthenticator : IO3ERepositoryCoreAuthenticator
    {
        private readonly ILicenseService _licenseService;

        public O3ERepositoryCoreAuthenticator(ILicenseService licenseService)
        {
            _licenseService = licenseService;
        }

        /// <summary>
        /// A protection method other than the three handled passes with no check. For the combined
        /// method the license check runs first, so a license mismatch is reported even when the
        /// passphrase is also wrong.
        /// </summary>
        public void Authenticate(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string providedPassphrase)
        {
            _logger.Debug("Protection method is '{0}'", coreSecurityInfo.CoreProtectionMethod);
            if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.ProtectedByCompanyForRetention)
            {
                AuthenticateByLicenseStuff(coreSecurityInfo);
            }
            else if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.ProtectedByPassphrase)
            {
                AuthenticateByPassphrase(coreSecurityInfo, providedPassphrase);
            }
            else if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.ProtectedByCompanyForRetentionAndSecuredByPassphrase)
            {
                AuthenticateByLicenseStuff(coreSecurityInfo);
                AuthenticateByPassphrase(coreSecurityInfo, providedPassphrase);
            }
        }

        private void AuthenticateByLicenseStuff(O3ERepositoryCoreSecurityInfo coreSecurityInfo)
        {
            if (!_licenseService.ValidateGroupKey(coreSecurityInfo.UniqueLicensePortalCoreId))
            {
                throw new O3ERepositoryCoreAuthenticationException(O3ELocalization.SecurityVerifyFailedLicenseMismatch);
            }
        }

        private static void AuthenticateByPassphrase(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string passphrase)
        {
            // The blank check runs before decryption so that a missing passphrase gets its own
            // message; IsNullOrWhiteSpace alone already covers null and empty.
            if (string.IsNullOrEmpty(passphrase) || string.IsNullOrWhiteSpace(passphrase))
            {
                throw new O3ERepositoryCoreAuthenticationException(O3ELocalization.SecurityVerifyFailedNullPassphrase);
            }

            try
            {
                // The decrypted data is discarded; only whether decryption throws matters.
                // Exceptions other than CryptographicException propagate unchanged.
                EncryptionActions.Decrypt(coreSecurityInfo.SecurityKeyData, passphrase);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new O3ERepositoryCoreAuthenticationException(O3ELocalization.SecurityVerifyFailedInvalidPassphrase);
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
