using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Checks the form of paths and e-mail addresses that users give, before anything is done
    /// with them.
    /// </summary>
    public static class UriSyntaxVerificationHelper
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool IsValidEmail(string address)
        {
            return !string.IsNullOrWhiteSpace(address) && EmailPattern.IsMatch(address.Trim());
        }

        public static void VerifyEmail(string address)
        {
            if (!IsValidEmail(address))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "'{0}' is not a valid e-mail address.", address));
            }
        }

        /// <summary>
        /// A local path must be rooted at a drive (or, on other systems, at the root) and hold no
        /// characters that paths may not contain.
        /// </summary>
        public static void VerifyLocalPath(string path)
        {
            VerifyPathCharacters(path);

            Uri uri;
            var isLocal = Uri.TryCreate(path, UriKind.Absolute, out uri) ? uri.IsFile && !uri.IsUnc : Path.IsPathRooted(path);
            if (!isLocal || path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "'{0}' is not a local path.", path));
            }
        }

        /// <summary>
        /// A network path must be a UNC path: \\server\share\...
        /// </summary>
        public static void VerifyNetworkPath(string path)
        {
            VerifyPathCharacters(path);

            Uri uri;
            if (!path.StartsWith(@"\\", StringComparison.Ordinal) || !Uri.TryCreate(path, UriKind.Absolute, out uri) || !uri.IsUnc)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "'{0}' is not a network path.", path));
            }
        }

        private static void VerifyPathCharacters(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("The path is empty.");
            }

            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "'{0}' contains characters that a path may not contain.", path));
            }
        }
    }
}
