/*
 * Turns a digest challenge into its answer: the user's name and the key wrap the challenge bytes,
 * and the MD5 of the joined bytes is the response.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Replay.Common.Contracts.Authentication;

namespace Replay.Common.Implementation.Authentication
{
    /// <summary>
    /// Answers a digest challenge with the MD5 hash of "user:challenge:key".
    /// </summary>
    public class DigestAuthenticatorClient : IDigestAuthenticatorClient
    {
        private readonly string _key;

        public DigestAuthenticatorClient(string userName, string key)
        {
            UserName = userName;
            // A null key hashes as an empty one, so the bytes end in a bare colon.
            _key = key ?? string.Empty;
        }

        public string UserName { get; private set; }

        public byte[] CreateResponse(byte[] challenge)
        {
            if (challenge == null)
            {
                throw new ArgumentNullException(nameof(challenge));
            }

            // A null user name concatenates as empty, so the data then starts with the colon. For
            // example, user "a", challenge bytes {0x01} and key "k" give the five bytes 'a', ':',
            // 0x01, ':', 'k'.
            var prefix = Encoding.UTF8.GetBytes(UserName + ":");
            var suffix = Encoding.UTF8.GetBytes(":" + _key);
            var data = new byte[prefix.Length + challenge.Length + suffix.Length];
            Buffer.BlockCopy(prefix, 0, data, 0, prefix.Length);
            Buffer.BlockCopy(challenge, 0, data, prefix.Length, challenge.Length);
            Buffer.BlockCopy(suffix, 0, data, prefix.Length + challenge.Length, suffix.Length);

            using (var md5 = MD5.Create())
            {
                // The digest is always 16 bytes, whatever the length of the challenge.
                return md5.ComputeHash(data);
            }
        }
    }
}
