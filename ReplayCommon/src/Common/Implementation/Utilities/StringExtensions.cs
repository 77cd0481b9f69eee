using System;
using System.Security.Cryptography;
using System.Text;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Extensions of strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Turns a string into a Guid that is always the same for the same string: the string itself when it is a
        /// Guid (unless <paramref name="alwaysHash"/> is set), otherwise the MD5 hash of its UTF-8 bytes.
        /// </summary>
        public static Guid ToGuid(this string value, bool alwaysHash = false)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            Guid guid;
            if (!alwaysHash && Guid.TryParse(value, out guid))
            {
                return guid;
            }

            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
    }
}
