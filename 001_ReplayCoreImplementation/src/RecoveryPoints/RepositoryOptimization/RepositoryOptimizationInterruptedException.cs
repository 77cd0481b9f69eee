/*
 * An exception type for a repository optimization that was interrupted. It offers the usual
 * constructor set plus a serialization constructor, so it can be serialized like its base.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    [Serializable]
    public class RepositoryOptimizationInterruptedException : ReplayException
    {
        public RepositoryOptimizationInterruptedException(string message) : base(message)
        {
        }

        public RepositoryOptimizationInterruptedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public RepositoryOptimizationInterruptedException() : base()
        {
        }

        protected RepositoryOptimizationInterruptedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
