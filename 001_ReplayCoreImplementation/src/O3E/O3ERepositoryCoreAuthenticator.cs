/*
 * Checks that a core may use a repository, by the protection method recorded in its security info.
 * The check is against the license group key, the passphrase, or both. Each failure is raised as
 * O3ERepositoryCoreAuthenticationException with a localized message; returning normally means
 * success.
 */
using System.Security.Cryptography;
using Replay.Logging;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Common.Contracts.Encryption;

namespace Replay.Core.Implementation.O3E
{
	internal class O3ERepositoryCoreAuthenticator : IO3ERepositoryCoreAuthenticator
	{
		public O3ERepositoryCoreAuthenticator(ILicenseService licenseService)
		{
			_licenseService = licenseService;
		}

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly ILicenseService _licenseService;

		/// <summary>
		/// Any other protection method value returns without a check. With both methods, the
		/// license is checked first, so a license mismatch is reported before the passphrase is
		/// looked at.
		/// </summary>
		public void Authenticate(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string providedPassphrase)
		{
			_logger.Debug("Protection method is '{0}'", coreSecurityInfo.CoreProtectionMethod);

			if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.License)
			{
				AuthenticateByLicenseStuff(coreSecurityInfo);
			}
			else if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.Passphrase)
			{
				AuthenticateByPassphrase(coreSecurityInfo, providedPassphrase);
			}
			else if (coreSecurityInfo.CoreProtectionMethod == CoreProtectionMethod.LicenseAndPassphrase)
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

		/// <summary>
		/// A passphrase counts as correct when it decrypts SecurityKeyData; the decrypted value is
		/// discarded. Blank or whitespace-only input is rejected before decryption. Only
		/// CryptographicException is mapped; any other exception propagates unchanged.
		/// </summary>
		private static void AuthenticateByPassphrase(O3ERepositoryCoreSecurityInfo coreSecurityInfo, string passphrase)
		{
			if (string.IsNullOrEmpty(passphrase) || string.IsNullOrWhiteSpace(passphrase))
			{
				throw new O3ERepositoryCoreAuthenticationException(O3ELocalization.SecurityVerifyFailedNullPassphrase);
			}

			try
			{
				EncryptionActions.Decrypt(coreSecurityInfo.SecurityKeyData, passphrase);
			}
			catch (CryptographicException)
			{
				throw new O3ERepositoryCoreAuthenticationException(O3ELocalization.SecurityVerifyFailedInvalidPassphrase);
			}
		}
	}
}
