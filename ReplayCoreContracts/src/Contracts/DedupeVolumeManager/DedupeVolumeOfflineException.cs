/*
 * An exception for an offline dedupe volume; every constructor forwards to the base, so result
 * codes and serialization behave exactly as they do there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// The dedupe volume is not mounted or its storage is unreachable.
    /// </summary>
    [Serializable]
    public class DedupeVolumeOfflineException : DedupeVolumeManagerException
    {
        public DedupeVolumeOfflineException()
        {
        }

        /// <summary>
        /// Sets ResultCodes to Offline and formats the id into the message in the current culture;
        /// volume 3 gives "Dedupe volume 3 is offline".
        /// </summary>
        public DedupeVolumeOfflineException(byte volumeId)
            : base(ResultCodes.Offline, "Dedupe volume {0} is offline", volumeId)
        {
        }

        public DedupeVolumeOfflineException(string message)
            : base(message)
        {
        }

        public DedupeVolumeOfflineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DedupeVolumeOfflineException(Exception innerException)
            : base(innerException)
        {
        }

        /// <summary>
        /// Lets the Serializable type be rebuilt, together with its ResultCodes, from serialized
        /// data.
        /// </summary>
        protected DedupeVolumeOfflineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
