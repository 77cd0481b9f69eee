/*
 * Checks the static EncryptionActions. Bytes encrypted with a passphrase must decrypt back with
 * it, and two encryptions of the same bytes must differ. A wrong passphrase or malformed input
 * must throw CryptographicException. GenerateHash must give a string that parses as a Guid, equal
 * for equal bytes and different for other bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Replay.Common.Contracts.Encryption;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class EncryptionActionsTests
    {
        [Fact]
        public void DecryptGivesBackWhatWasEncrypted()
        {
            var data = Encoding.UTF8.GetBytes("the repository key");
            // Encrypt takes bytes and a passphrase, and its result is what Decrypt accepts back.
            var encrypted = EncryptionActions.Encrypt(data, "pass phrase");

            Assert.Equal(data, EncryptionActions.Decrypt(encrypted, "pass phrase"));
        }

        [Fact]
        public void TheSameDataEncryptsDifferentlyEachTime()
        {
            var data = new byte[] { 1, 2, 3 };

            // The two results must differ, so the output is not determined by the data and
            // passphrase alone.
            Assert.NotEqual(EncryptionActions.Encrypt(data, "p"), EncryptionActions.Encrypt(data, "p"));
        }

        [Fact]
        public void AWrongPassphraseThrowsCryptographicException()
        {
            var encrypted = EncryptionActions.Encrypt(new byte[32], "right");

            Assert.Throws<CryptographicException>(() => EncryptionActions.Decrypt(encrypted, "wrong"));
        }

        [Fact]
        public void TextThatIsNotEncryptedDataThrowsCryptographicException()
        {
            Assert.Throws<CryptographicException>(() => EncryptionActions.Decrypt("not base64 !", "p"));
            // Decrypt also takes a string: text that is not Base64, and valid Base64 of ten zero
            // bytes, must both throw CryptographicException.
            Assert.Throws<CryptographicException>(() => EncryptionActions.Decrypt(Convert.ToBase64String(new byte[10]), "p"));
        }

        [Fact]
        public void TheHashOfAKeyIsAStableGuid()
        {
            var key = Encoding.UTF8.GetBytes("key");
            var hash = EncryptionActions.GenerateHash(key);

            // Guid.TryParse checks only that the hash has the form of a Guid.
            Assert.True(Guid.TryParse(hash, out _));
            Assert.Equal(hash, EncryptionActions.GenerateHash(Encoding.UTF8.GetBytes("key")));
            Assert.NotEqual(hash, EncryptionActions.GenerateHash(Encoding.UTF8.GetBytes("other key")));
        }
    }
}
