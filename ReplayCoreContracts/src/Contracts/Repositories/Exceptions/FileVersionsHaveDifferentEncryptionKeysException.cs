/*
 * A repository exception with no data of its own, so callers tell this failure apart only by its
 * type. Each constructor passes the message and inner exception straight to RepositoryException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// File versions to be merged were written with different encryption keys.
    /// </summary>
    [Serializable]
    public class FileVersionsHaveDifferentEncryptionKeysException : RepositoryException
    {
        public FileVersionsHaveDifferentEncryptionKeysException()
        {
        }

        public FileVersionsHaveDifferentEncryptionKeysException(string message)
            : base(message)
        {
        }

        public FileVersionsHaveDifferentEncryptionKeysException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor that a Serializable exception needs in order to be
        /// deserialized; it reads no extra fields.
        /// </summary>
        protected FileVersionsHaveDifferentEncryptionKeysException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
