using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// One operation on a dedupe volume failed after it was started.
    /// </summary>
    [Serializable]
    public class DedupeVolumeOperationException : DedupeVolumeManagerException
    {
        private readonly Dictionary<ulong, ResultCodes> _failedRecordResultCodes = new Dictionary<ulong, ResultCodes>();

        /// <summary> The records that failed, each with the code the engine gave for it. </summary>
        public IDictionary<ulong, ResultCodes> FailedRecordResultCodes
        {
            get { return _failedRecordResultCodes; }
        }

        public DedupeVolumeOperationException()
        {
        }

        public DedupeVolumeOperationException(string message)
            : base(message)
        {
        }

        public DedupeVolumeOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rethrows an operation failure on the caller's thread, keeping its message and result codes.
        /// </summary>
        public DedupeVolumeOperationException(Exception innerException)
            : base(innerException)
        {
            var operationException = innerException as DedupeVolumeOperationException;
            if (operationException != null)
            {
                foreach (var failedRecord in operationException.FailedRecordResultCodes)
                {
                    _failedRecordResultCodes[failedRecord.Key] = failedRecord.Value;
                }
            }
        }

        public DedupeVolumeOperationException(ResultCodes resultCodes, string format, params object[] args)
            : base(resultCodes, format, args)
        {
        }

        protected DedupeVolumeOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
