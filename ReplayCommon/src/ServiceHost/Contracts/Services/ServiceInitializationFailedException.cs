/*
 * Carries a service's start-up failure together with advice for a person, and keeps that advice
 * when the exception is serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// A service could not start; the recommendations tell a person what to do about it.
    /// </summary>
    [Serializable]
    public class ServiceInitializationFailedException : Exception
    {
        public ServiceInitializationFailedException(string message, string recommendations, Exception innerException)
            : base(message, innerException)
        {
            Recommendations = recommendations;
        }

        /// <summary>
        /// Rebuilds the advice from the "Recommendations" entry that GetObjectData writes, so both
        /// must use the same key.
        /// </summary>
        protected ServiceInitializationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Recommendations = info.GetString("Recommendations");
        }

        public string Recommendations { get; private set; }

        /// <summary>
        /// The base data is added first so that the message and the inner exception survive as
        /// well.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Recommendations", Recommendations);
        }
    }
}
