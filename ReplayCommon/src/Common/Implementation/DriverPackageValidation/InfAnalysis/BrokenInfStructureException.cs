using System;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// An .inf file that reads well but lacks what a driver package needs (a section it names, the version, the manufacturer).
    /// </summary>
    [Serializable]
    public class BrokenInfStructureException : Exception
    {
        public BrokenInfStructureException()
        {
        }

        public BrokenInfStructureException(string message)
            : base(message)
        {
        }

        public BrokenInfStructureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BrokenInfStructureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
