using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    /// <summary>
    /// An Exchange database of a recovery point could not be mounted.
    /// </summary>
    [Serializable]
    public class MountabilityCheckFailedException : DatabaseCheckFailedBaseException
    {
        public MountabilityCheckFailedException(string message)
            : base(message)
        {
        }

        protected MountabilityCheckFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
