using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts;

namespace Replay.Core.Contracts.Rollback
{
    /// <summary>
    /// A partition plan of a bare-metal restore that cannot be carried out as it is.
    /// </summary>
    [Serializable]
    public class PartitionPlanValidationException : ReplayException
    {
        public PartitionPlanValidationException()
        {
        }

        public PartitionPlanValidationException(string message)
            : base(message)
        {
        }

        public PartitionPlanValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected PartitionPlanValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
