namespace Replay.Core.Contracts.Limitation
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown when an operation or a setting goes beyond what the licence of the appliance allows;
    /// the message tells the user which limit was hit.
    /// </summary>
    [Serializable]
    public class ApplianceRestrictionException : Exception
    {
        public ApplianceRestrictionException()
        {
        }

        public ApplianceRestrictionException(string message)
            : base(message)
        {
        }

        public ApplianceRestrictionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ApplianceRestrictionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
