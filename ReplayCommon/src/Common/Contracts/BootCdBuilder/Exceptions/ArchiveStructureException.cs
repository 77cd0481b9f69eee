using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// An archive or index file whose structure is not the one expected.
    /// </summary>
    [Serializable]
    public class ArchiveStructureException : Exception
    {
        public ArchiveStructureException()
        {
        }

        public ArchiveStructureException(string message)
            : base(message)
        {
        }

        public ArchiveStructureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ArchiveStructureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
