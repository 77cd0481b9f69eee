using System;
using System.Runtime.Serialization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Encryption
{
    /// <summary>
    /// An encryption key could not be generated, loaded, decrypted or given a passphrase.
    /// The message is a localized template that names the key.
    /// </summary>
    [Serializable]
    public class EncryptionKeyException : Exception
    {
        public EncryptionKeyException()
        {
        }

        public EncryptionKeyException(string message)
            : base(message)
        {
        }

        public EncryptionKeyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public EncryptionKeyException(string messageFormat, string keyId)
            : base(SafeFormatter.Format(EncryptionLocalization.Culture, messageFormat, keyId))
        {
            KeyId = keyId;
        }

        public EncryptionKeyException(string messageFormat, string keyId, Exception innerException)
            : base(SafeFormatter.Format(EncryptionLocalization.Culture, messageFormat, keyId), innerException)
        {
            KeyId = keyId;
        }

        protected EncryptionKeyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            KeyId = info.GetString("KeyId");
        }

        /// <summary>
        /// Gets the id of the key concerned, when the message names one.
        /// </summary>
        public string KeyId { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("KeyId", KeyId);
        }
    }
}
