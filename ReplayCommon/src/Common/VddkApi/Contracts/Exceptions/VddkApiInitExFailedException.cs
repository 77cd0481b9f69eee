/*
 * Exception for a failed start of the virtual disk library. It derives from the operation-failed
 * exception, so a handler that catches that type catches this one too. One constructor records the
 * library directory and the configuration file and also puts them into the message.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// Initializing the virtual disk library failed.
    /// </summary>
    [Serializable]
    public class VddkApiInitExFailedException : VddkApiOperationFailedException
    {
        public VddkApiInitExFailedException()
        {
        }

        public VddkApiInitExFailedException(string message)
            : base(message)
        {
        }

        public VddkApiInitExFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance for the library directory and configuration file that were used.
        /// </summary>
        public VddkApiInitExFailedException(string libDir, string configFilePath, Exception innerException)
            : base(string.Format(CultureInfo.InvariantCulture, "Failed to initialize the VDDK library from '{0}' with configuration file '{1}': {2}", libDir, configFilePath, innerException == null ? string.Empty : innerException.Message), innerException)
        {
            LibDir = libDir;
            ConfigFilePath = configFilePath;
        }

        /// <summary>
        /// LibDir and ConfigFilePath are not read back here, so a deserialized instance has them
        /// null and only its message still carries them.
        /// </summary>
        protected VddkApiInitExFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string LibDir { get; private set; }

        public string ConfigFilePath { get; private set; }
    }
}
