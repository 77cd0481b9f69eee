// Stand-in for the licence key validator of the licence portal's library, which can't be had here.
// It validates no key: every key is refused, as the real library refuses a key that its public key
// does not verify. No key format is known to it, so no group key is taken for a legacy one.
using System;
using System.Security;

namespace GarneNor.LicensePortal.Security
{
    /// <summary>
    /// Checks the signature of a licence key with a public key and reads its terms.
    /// </summary>
    public sealed class LicenseKeyValidator : IDisposable
    {
        public LicenseKeyValidator(string publicKey, string privateKey)
        {
        }

        /// <summary>
        /// Tells whether a group key is of the format from before phone-home keys.
        /// </summary>
        public static bool IsLegacyKey(string key)
        {
            return false;
        }

        /// <summary>
        /// Returns the terms of a key whose signature is verified; throws a SecurityException otherwise.
        /// </summary>
        public LicenseKey ValidateLicenseKey(string key)
        {
            throw new SecurityException("The licence key can't be validated: no licence key validator is available.");
        }

        public void Dispose()
        {
        }
    }
}
