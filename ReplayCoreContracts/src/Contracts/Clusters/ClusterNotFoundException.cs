using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Clusters
{
    [Serializable]
    public class ClusterNotFoundException : Exception
    {
        public ClusterNotFoundException() { }

        public ClusterNotFoundException(string message) : base(message) { }

        public ClusterNotFoundException(string message, Exception innerException) : base(message, innerException) { }

        protected ClusterNotFoundException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
