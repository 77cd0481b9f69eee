using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A job failed for a known reason: a short message for the headline and a detailed one for the explanation.
    /// </summary>
    [Serializable]
    public class KnownJobErrorException : Exception
    {
        public KnownJobErrorException()
        {
        }

        public KnownJobErrorException(string message)
            : base(message)
        {
        }

        public KnownJobErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public KnownJobErrorException(string shortMessage, string detailedMessage)
            : base(shortMessage)
        {
            ShortMessage = shortMessage;
            DetailedMessage = detailedMessage;
        }

        protected KnownJobErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string ShortMessage { get; private set; }

        public string DetailedMessage { get; private set; }
    }
}
