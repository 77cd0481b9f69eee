using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// An action that sends data to the vendor (update check, upgrade) was refused because the
    /// privacy policy has not been accepted.
    /// </summary>
    [Serializable]
    public class PrivacyPolicyNotAcceptedException : Exception
    {
        public PrivacyPolicyNotAcceptedException()
        {
        }

        public PrivacyPolicyNotAcceptedException(string message)
            : base(message)
        {
        }

        public PrivacyPolicyNotAcceptedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected PrivacyPolicyNotAcceptedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
