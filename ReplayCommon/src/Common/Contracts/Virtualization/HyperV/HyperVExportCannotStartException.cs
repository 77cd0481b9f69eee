using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// An export to a Hyper-V host can't start now (the machine there is busy, e.g. being exported already).
    /// </summary>
    [Serializable]
    public class HyperVExportCannotStartException : ReplayException
    {
        public HyperVExportCannotStartException()
        {
        }

        public HyperVExportCannotStartException(string message)
            : base(message)
        {
        }

        public HyperVExportCannotStartException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HyperVExportCannotStartException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
