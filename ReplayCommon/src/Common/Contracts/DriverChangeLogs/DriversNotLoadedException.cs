using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.DriverChangeLogs
{
    /// <summary>
    /// The volume filter drivers that keep the change logs are not loaded.
    /// </summary>
    [Serializable]
    public class DriversNotLoadedException : Exception
    {
        public DriversNotLoadedException()
        {
        }

        public DriversNotLoadedException(string message)
            : base(message)
        {
        }

        public DriversNotLoadedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DriversNotLoadedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
