/*
 * A serializable exception for a failed appliance-volume creation, with the standard constructors;
 * the parameterless one leaves the message to the default of the base Exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance
{
    [Serializable]
    public class UnableToCreateApplianceVolumeException : Exception
    {
        public UnableToCreateApplianceVolumeException()
        {
        }

        public UnableToCreateApplianceVolumeException(string message)
            : base(message)
        {
        }

        public UnableToCreateApplianceVolumeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets serialization rebuild the exception across boundaries; it adds no fields, so the
        /// base handles all state.
        /// </summary>
        protected UnableToCreateApplianceVolumeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
